namespace Welvavel;

/// <summary>Welvavel'in sitesi (duyurular, gizlilik, yenilikler bunun altında).</summary>
static class WelvavelSite
{
    public const string Url = "https://mascot-app.example";
}
