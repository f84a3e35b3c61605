using System.Text.Json.Nodes;

namespace ZennoZo.Stubs;

/// <summary>Maps every stand-in server under its prefix, each over its own section of the data file.</summary>
public static class StubServers
{
    public static void MapAll(WebApplication app, JsonObject data)
    {
        CrptServer.Map(app.MapGroup("/crpt"), Section(data, "crpt"));
        OneCServer.Map(app.MapGroup("/onec"), Section(data, "onec"));
        EdoServer.Map(app.MapGroup("/edo"), Section(data, "edo"));
        EtrnServer.Map(app.MapGroup("/etrn"), Section(data, "etrn"));
        VetIsServer.Map(app.MapGroup("/vetis"), Section(data, "vetis"));
    }

    private static JsonObject Section(JsonObject data, string name) =>
        data[name] as JsonObject ?? (JsonObject)(data[name] = new JsonObject());
}
