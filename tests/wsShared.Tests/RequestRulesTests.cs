/*
 * Table-tests the action rules of APISecurity.GEOApplicationLayer.ValidateRequestObject and the
 * formats CustomDateTimeConverter reads and writes.
 */
using System.Text.Json;
using wsShared;
using wsShared.Helpers;
using Xunit;

public class RequestRulesTests
{
    /// <summary>
    /// A null result means the request is valid. For GENERATEKEY, FacIdentifiers of five and nine
    /// characters fail while six and eight pass, GeneratorKey must not be empty, and GAPIKey must
    /// be empty or null. AUTH needs a non-empty GAPIKey, and the OTHER action is not checked at
    /// all.
    /// </summary>
    [Theory]
    [InlineData("GENERATEKEY", "FAC01", "gen", null, "INVALID FACIDENTIFIER")]
    [InlineData("GENERATEKEY", "FAC000001", "gen", null, "INVALID FACIDENTIFIER")]
    [InlineData("GENERATEKEY", "FAC001", "gen", null, null)]
    [InlineData("GENERATEKEY", "FAC00001", "gen", "", null)]
    [InlineData("GENERATEKEY", "FAC001", "", null, "INVALID GENERATORKEY")]
    [InlineData("GENERATEKEY", "FAC001", "gen", "key", "GAPIKEY IS NOT EMPTY")]
    [InlineData("AUTH", "FAC001", null, "", "GAPIKEY IS EMPTY")]
    [InlineData("AUTH", "FAC001", null, "key", null)]
    [InlineData("OTHER", "F", "", "", null)]
    public void ValidateRequestObject_AppliesTheActionRules(string action, string facIdentifier, string? generatorKey, string? gapiKey, string? expected)
    {
        var request = new APISecurity.AuthenticateRequest { Action = action, FacIdentifier = facIdentifier, GeneratorKey = generatorKey, GAPIKey = gapiKey };
        Assert.Equal(expected, new APISecurity.GEOApplicationLayer().ValidateRequestObject(request));
    }

    private static readonly JsonSerializerOptions DateOptions = new() { Converters = { new CustomDateTimeConverter() } };

    [Fact]
    public void CustomDateTimeConverter_ReadsAndWritesItsFormat()
    {
        // Both month-first MM/dd/yyyy HH:mm:ss text and ISO 8601 text are read. JSON null and an
        // empty string give null, any other text throws JsonException, and writing uses the
        // month-first form.
        Assert.Equal(new DateTime(2024, 3, 7, 14, 5, 0), JsonSerializer.Deserialize<DateTime?>("\"03/07/2024 14:05:00\"", DateOptions));
        Assert.Equal(new DateTime(2024, 3, 7, 14, 5, 0), JsonSerializer.Deserialize<DateTime?>("\"2024-03-07T14:05:00\"", DateOptions));
        Assert.Null(JsonSerializer.Deserialize<DateTime?>("null", DateOptions));
        Assert.Null(JsonSerializer.Deserialize<DateTime?>("\"\"", DateOptions));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<DateTime?>("\"not a date\"", DateOptions));
        Assert.Equal("\"12/31/2023 23:59:58\"", JsonSerializer.Serialize<DateTime?>(new DateTime(2023, 12, 31, 23, 59, 58), DateOptions));
    }
}
