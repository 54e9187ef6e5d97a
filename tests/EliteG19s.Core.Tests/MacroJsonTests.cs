using EliteG19s.Macros;
using Newtonsoft.Json;
using Xunit;

namespace EliteG19s.Core.Tests;

// Macros are saved inside the options file and read back with the two converters, as the options loader does.
public class MacroJsonTests
{
    private static JsonSerializerSettings Settings()
    {
        var settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace, NullValueHandling = NullValueHandling.Ignore };
        settings.Converters.Add(new ActionStepJsonConverter());
        settings.Converters.Add(new HotkeyJsonConverter());
        return settings;
    }

    [Fact]
    public void OldSingleEventNameIsUpgradedToEventNames()
    {
        var step = JsonConvert.DeserializeObject<ActionStep>("{\"StepType\":5,\"EventName\":\"Docked\",\"TimeoutMs\":100}", Settings());

        var wait = Assert.IsType<WaitForJournalEventActionStep>(step);
        Assert.Equal(new[] { "Docked" }, wait.EventNames);
        Assert.Equal(100, wait.TimeoutMs);
    }

    [Theory]
    [InlineData("{\"Steps\":[{\"StepType\":\"Teleport\"}]}")]
    [InlineData("{\"Steps\":[{\"DurationMs\":10}]}")]
    [InlineData("{\"Steps\":[{\"StepType\":\"Conditional\",\"Condition\":{\"SourceType\":\"Literal\",\"LiteralValue\":{\"Type\":\"Boolean\",\"BooleanValue\":true}},\"ExpectedValue\":{\"Type\":\"Boolean\",\"BooleanValue\":true},\"Step\":{\"StepType\":\"Delay\",\"DurationMs\":1},\"ClearAfterSuccess\":true}]}")]
    [InlineData("{\"Steps\":[{\"StepType\":\"SetVariable\",\"VariableName\":\"x\"}]}")]
    public void InvalidSavedMacroIsRejected(string json)
    {
        Assert.ThrowsAny<JsonException>(() => JsonConvert.DeserializeObject<Macro>(json, Settings()));
    }
}
