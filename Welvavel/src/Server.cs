/*
 * Holds one constant: the address of a Google Apps Script web app deployment.
 */
namespace Welvavel;

static class Server
{
    public const string Url =
        "https://script.google.com/macros/s/YOUR_DEPLOYMENT_ID/exec";
}
