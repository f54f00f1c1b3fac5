using System.Text.Json;
using System.Windows.Forms;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
    /// <summary>
    /// Waits three minutes after start, then refreshes the agent tool every six hours.
    /// </summary>
    private async Task KeepAgyUpdatedAsync()
    {
        // The first refresh is held back three minutes, so it does not compete with startup work.
        await Task.Delay(TimeSpan.FromMinutes(3));
        while (true)
        {
            // Awaited before the delay, so refreshes never overlap and each six-hour gap starts
            // after the previous one ends.
            await AgentTools.UpdateAgyAsync();
            await Task.Delay(TimeSpan.FromHours(6));
        }
    }

    /// <summary>
    /// Warms the local model, giving an active voice capture a moment first.
    /// </summary>
    private async Task WarmAsync()
    {
        if (voiceListening) await Task.Delay(1500);
        await Ollama.WarmAsync(ModelOf("ollama"));
    }
}
