// Stand-in for the QUALARA licence server (prefix /license): refuses every request, any method and path,
// with HTTP 403 and {"error":"licence server stand-in: request refused"}.
namespace Servers;

internal static class LicenseStub
{
    public static void Map(WebApplication app)
    {
        static IResult Refuse() => Json.Send(new { error = "licence server stand-in: request refused" }, 403);
        app.Map("/license", Refuse);
        app.Map("/license/{**rest}", Refuse);
    }
}
