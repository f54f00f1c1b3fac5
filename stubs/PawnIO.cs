// Stand-in for the PawnIO kernel driver and its CPU module (a device: no driver can be loaded
// here). It answers as a PC without the driver does: Open() gives null, so DalriFen publishes
// no temperature. Compiled into DalriFen.exe, which installs itself as one file.
namespace PawnIO;

/// <summary>Sürücü üzerinden işlemcinin sıcaklık yazmacını okuyan bağlantı.</summary>
sealed class CpuSensor : IDisposable
{
    CpuSensor() { }

    /// <summary>Sürücüyü açar; kurulu değilse null.</summary>
    public static CpuSensor? Open() => null;

    /// <summary>İşlemci paketinin sıcaklığı, °C.</summary>
    public double? Temperature() => null;

    public void Dispose() { }
}
