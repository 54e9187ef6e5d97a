/*
 * Converts JSON to and from the ActionStep family of macro steps using Newtonsoft.Json. Reading
 * loads the whole object and reads a StepType discriminator, given either as a name in any case or
 * as an integer. It then builds the matching concrete step type. SetVariable and Conditional steps
 * also go through validation, which checks that their required properties appear in the raw JSON
 * and that their value sources and scalar values are well formed. Writing switches on the runtime
 * type and passes the concrete object back to the serializer, and any unknown discriminator or
 * type throws instead of producing a step.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace EliteG19s.Macros
{
    public class ActionStepJsonConverter : JsonConverter
    {
        /// <summary>
        /// Matches only the exact ActionStep type. When the converter is registered with a
        /// serializer, the concrete subtypes passed to ToObject and Serialize below therefore do
        /// not select this converter again.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ActionStep);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            JObject jo = JObject.Load(reader);
            // Only the PascalCase and camelCase spellings of the discriminator are looked up here,
            // so a key such as "STEPTYPE" counts as missing.
            JToken? stepTypeToken = jo["StepType"] ?? jo["stepType"];
            if (stepTypeToken == null)
                throw new JsonSerializationException("Missing StepType property.");

            StepType stepType;
            if (stepTypeToken.Type == JTokenType.String)
            {
                string? stepTypeString = stepTypeToken.Value<string>();
                // Parsing ignores case, so "delay" yields Delay. TryParse also accepts a numeric
                // string such as "3", and an undefined one like "99" parses successfully and then
                // reaches the default case below.
                if (!Enum.TryParse(stepTypeString, true, out stepType))
                    throw new JsonSerializationException($"Invalid StepType value: {stepTypeString}");
            }
            else if (stepTypeToken.Type == JTokenType.Integer)
            {
                // The cast does no range check. An integer with no matching member falls through
                // to the default case and throws NotSupportedException.
                stepType = (StepType)stepTypeToken.Value<int>();
            }
            else
            {
                throw new JsonSerializationException($"Unsupported StepType token type: {stepTypeToken.Type}");
            }

            switch (stepType)
            {
                case StepType.Command:
                    return jo.ToObject<CommandActionStep>(serializer);
                case StepType.KeyPress:
                    return jo.ToObject<KeyPressActionStep>(serializer);
                case StepType.Delay:
                    return jo.ToObject<DelayActionStep>(serializer);
                case StepType.GameAction:
                    return jo.ToObject<GameActionStep>(serializer);
                case StepType.DefaultMacro:
                    return jo.ToObject<DefaultMacroStep>(serializer);
                case StepType.WaitForJournalEvent:
                    // Backward compatibility: old JSON used "EventName" (string) — coerce to "EventNames" (array)
                    var eventNamesToken = jo["EventNames"] ?? jo["eventNames"];
                    var eventNameToken = jo["EventName"] ?? jo["eventName"];
                    // A payload such as {"EventName":"Docked"} gains "EventNames":["Docked"]. When
                    // both keys are present, the array wins and the single name is ignored. The
                    // old key stays in the object.
                    if (eventNamesToken == null && eventNameToken != null)
                    {
                        jo["EventNames"] = new JArray(eventNameToken);
                    }
                    return jo.ToObject<WaitForJournalEventActionStep>(serializer);
                case StepType.WaitForGuiFocus:
                    return jo.ToObject<WaitForGuiFocusActionStep>(serializer);
                case StepType.RunApplication:
                    return jo.ToObject<RunApplicationActionStep>(serializer);
                case StepType.OpenPanelTab:
                    return jo.ToObject<OpenPanelTabActionStep>(serializer);
                case StepType.ClosePanel:
                    return jo.ToObject<ClosePanelActionStep>(serializer);
                case StepType.SetVariable:
                    // The null-forgiving operator only silences the compiler. A JSON null result
                    // is still caught by the step-is-null check in validation.
                    SetVariableActionStep setVariableStep = jo.ToObject<SetVariableActionStep>(serializer)!;
                    ValidateSetVariableStep(jo, setVariableStep);
                    return setVariableStep;
                case StepType.Conditional:
                    ConditionalActionStep conditionalStep = jo.ToObject<ConditionalActionStep>(serializer)!;
                    ValidateConditionalStep(jo, conditionalStep);
                    return conditionalStep;

                default:
                    throw new NotSupportedException($"Unsupported StepType: {stepType}");
            }
        }

        /// <summary>
        /// Presence is checked against the raw JSON, not the deserialized object. An omitted
        /// property is rejected even when the step type would have supplied a default, while an
        /// explicit JSON null still counts as present.
        /// </summary>
        private static void ValidateSetVariableStep(JObject token, SetVariableActionStep step)
        {
            if (step is null
                || FindProperty(token, nameof(SetVariableActionStep.VariableName)) is null
                || FindProperty(token, nameof(SetVariableActionStep.Source)) is null)
            {
                throw new JsonSerializationException("SetVariable steps require a variable name and source.");
            }

            // Whitespace-only names such as "  " are rejected here too, not just empty ones.
            if (string.IsNullOrWhiteSpace(step.VariableName))
            {
                throw new JsonSerializationException("SetVariable steps require a non-empty variable name.");
            }

            ValidateValueSource(step.Source, "SetVariable source");
        }

        /// <summary>
        /// The child step must both be present in the JSON and deserialize to a non-null object, so
        /// "Step": null passes the presence check but fails the second test.
        /// </summary>
        private static void ValidateConditionalStep(JObject token, ConditionalActionStep step)
        {
            if (step is null
                || FindProperty(token, nameof(ConditionalActionStep.Condition)) is null
                || FindProperty(token, nameof(ConditionalActionStep.ExpectedValue)) is null
                || FindProperty(token, nameof(ConditionalActionStep.Step)) is null
                || step.Step is null)
            {
                throw new JsonSerializationException("Conditional steps require a condition, expected value, and child step.");
            }

            ValidateValueSource(step.Condition, "Conditional condition");
            ValidateScalarValue(step.ExpectedValue, "Conditional expected value");

            // Clearing after success is only meaningful for a source that can be reset, so pairing
            // it with a literal condition is refused.
            if (step.ClearAfterSuccess && step.Condition.SourceType == MacroValueSourceType.Literal)
            {
                throw new JsonSerializationException("Conditional literal sources cannot be cleared after success.");
            }
        }

        /// <summary>
        /// Only the field for the chosen source kind is checked. A literal source with a stray
        /// VariableName is accepted as long as its literal value is valid.
        /// </summary>
        private static void ValidateValueSource(MacroValueSource source, string description)
        {
            // IsDefined rejects numeric values cast into the enum that have no named member, for
            // example a SourceType of 42 read from JSON.
            if (source is null || !Enum.IsDefined(source.SourceType))
            {
                throw new JsonSerializationException($"{description} is invalid.");
            }

            switch (source.SourceType)
            {
                case MacroValueSourceType.Literal:
                    ValidateScalarValue(source.LiteralValue, $"{description} literal value");
                    break;
                case MacroValueSourceType.Variable:
                    if (string.IsNullOrWhiteSpace(source.VariableName))
                        throw new JsonSerializationException($"{description} requires a variable name.");
                    break;
                case MacroValueSourceType.DataPoint:
                    if (!Enum.IsDefined(source.DataPoint))
                        throw new JsonSerializationException($"{description} data point is invalid.");
                    break;
                default:
                    throw new JsonSerializationException($"{description} is invalid.");
            }
        }

        /// <summary>
        /// Numbers must be finite and strings must be non-null. Any other defined value type passes
        /// with no further checks.
        /// </summary>
        private static void ValidateScalarValue(MacroScalarValue? value, string description)
        {
            if (value is null || !Enum.IsDefined(value.Type))
            {
                throw new JsonSerializationException($"{description} is invalid.");
            }

            if (value.Type == MacroValueType.Number)
            {
                // NaN and positive or negative infinity are all refused, so a Number literal
                // always holds a finite double after reading.
                if (double.IsNaN(value.NumberValue) || double.IsInfinity(value.NumberValue))
                {
                    throw new JsonSerializationException($"{description} must be finite.");
                }
            }

            if (value.Type == MacroValueType.String && value.StringValue is null)
            {
                throw new JsonSerializationException($"{description} cannot be null.");
            }
        }

        /// <summary>
        /// Returns the value of the first property whose name matches while ignoring case, so
        /// "variablename" finds VariableName. For a property written as null, this returns a JSON
        /// null token rather than C# null.
        /// </summary>
        private static JToken? FindProperty(JObject token, string name)
        {
            return token.Properties()
                .FirstOrDefault(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                ?.Value;
        }

        /// <summary>
        /// Each case passes the object under its concrete static type, so the serializer writes
        /// that subtype's own properties.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            switch (value)
            {
                case CommandActionStep command:
                    serializer.Serialize(writer, command);
                    break;
                case KeyPressActionStep keyPress:
                    serializer.Serialize(writer, keyPress);
                    break;
                case DelayActionStep delay:
                    serializer.Serialize(writer, delay);
                    break;
                case GameActionStep gameAction:
                    serializer.Serialize(writer, gameAction);
                    break;
                case DefaultMacroStep defaultStep:
                    serializer.Serialize(writer, defaultStep);
                    break;
                case WaitForJournalEventActionStep waitStep:
                    serializer.Serialize(writer, waitStep);
                    break;
                case WaitForGuiFocusActionStep waitFocusStep:
                    serializer.Serialize(writer, waitFocusStep);
                    break;
                case RunApplicationActionStep runAppStep:
                    serializer.Serialize(writer, runAppStep);
                    break;
                case OpenPanelTabActionStep openPanelTabStep:
                    serializer.Serialize(writer, openPanelTabStep);
                    break;
                case ClosePanelActionStep closePanelStep:
                    serializer.Serialize(writer, closePanelStep);
                    break;
                case SetVariableActionStep setVariableStep:
                    serializer.Serialize(writer, setVariableStep);
                    break;
                case ConditionalActionStep conditionalStep:
                    serializer.Serialize(writer, conditionalStep);
                    break;
                default:
                    // A null value gives an empty type name in this message.
                    throw new NotSupportedException($"Unsupported ActionStep type: {value?.GetType()}");
            }
        }
    }
}
