/*
 * Checks UpdateManifest.Parse on JSON text against a fixed feed address. One test uses a full
 * manifest with every optional field; a table of broken manifests must each fail with a given
 * message fragment. With builds the broken manifests by changing a single field of a minimal valid
 * one, so each case fails for one reason only.
 */
using ZennoZo.Updates;

namespace ZennoZo.Tests.Updates;

public sealed class UpdateManifestTests
{
    static readonly Uri Feed = new("https://mirror.invalid/zennozo/stable/manifest.json");
    /// <summary>
    /// Uppercase hex; the parsed value is expected in lowercase.
    /// </summary>
    static readonly string Sha = new('A', 64);

    /// <summary>A valid manifest with one field replaced by a raw JSON value, or removed (null).</summary>
    static string With(string field, string? raw)
    {
        var fields = new Dictionary<string, string> { ["version"] = "\"1.4.0\"", ["url"] = "\"ZennoZo.msi\"", ["sha256"] = $"\"{Sha}\"" };
        // Values are raw JSON, so strings must carry their own quotes, and a bare number such as
        // 140 exercises the type check.
        if (raw is null) fields.Remove(field); else fields[field] = raw;
        return "{" + string.Join(",", fields.Select(f => $"\"{f.Key}\":{f.Value}")) + "}";
    }

    [Fact]
    public void A_manifest_parses_with_the_package_url_resolved_against_the_feed_and_notes_cut()
    {
        // The hash is padded with spaces, the url is relative, the notes run to 2500 characters
        // and an unknown field is added. This exercises trimming, resolution, cutting and
        // tolerance of extra fields in one parse.
        var json = $$"""
            {"version":"1.4.0-beta.2","url":"packages/ZennoZo-1.4.0.msi","sha256":" {{Sha}} ","size":1048576,
             "published":"2026-03-01T10:00:00","notes":"{{new string('n', 2500)}}","signer":"ZennoZo","unknown":[1]}
            """;

        var m = UpdateManifest.Parse(json, Feed);

        Assert.Equal("1.4.0-beta.2", m.Version.ToString());
        // The relative url resolves against the feed's directory, replacing manifest.json.
        Assert.Equal(new Uri("https://mirror.invalid/zennozo/stable/packages/ZennoZo-1.4.0.msi"), m.Url);
        Assert.Equal(new string('a', 64), m.Sha256);
        Assert.Equal(1048576, m.Size);
        // The date has no offset, so it is read as UTC.
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero), m.Published);
        // 2500 characters of notes are cut to the first 2000 plus an ellipsis.
        Assert.Equal(new string('n', 2000) + "…", m.Notes);
        Assert.Equal("ZennoZo", m.Signer);
    }

    public static TheoryData<string, string> BadManifests => new()
    {
        { "{\"version\":", "не JSON" },
        { "[]", "JSON-объектом" },
        { With("version", null), "нет поля «version»" },
        { With("version", "\"1.4\""), "Неверная версия" },
        { With("version", "140"), "«version» должно быть строкой" },
        { With("url", "\"   \""), "нет поля «url»" },
        { With("url", "\"http://mirror.invalid/ZennoZo.msi\""), "должен начинаться с https://" },
        { With("url", "\"ZennoZo.exe?x=.msi\""), "установщиком .msi" },
        { With("sha256", null), "нет поля «sha256»" },
        { With("sha256", "\"" + new string('g', 64) + "\""), "64 шестнадцатеричных" },
        { With("size", "0"), "«size» должно быть положительным" },
        { With("published", "\"someday\""), "Неверная дата «published»" },
    };

    [Theory, MemberData(nameof(BadManifests))]
    public void A_bad_field_is_refused_with_its_message(string json, string message)
    {
        var error = Assert.Throws<UpdateManifestException>(() => UpdateManifest.Parse(json, Feed));

        // Contains is used, so only a fragment of the message is fixed.
        Assert.Contains(message, error.Message);
    }
}
