using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EliteG19s.Macros
{
    /// <summary>
    /// Represents a scalar data value stored in a variable or supplied as a typed literal.
    /// </summary>
    public sealed class MacroScalarValue : IEquatable<MacroScalarValue>
    {
        /// <summary>
        /// Gets or sets the logical type of the value.
        /// <para>
        /// Allowed values: <see cref="MacroValueType.Null"/>, <see cref="MacroValueType.Boolean"/>, <see cref="MacroValueType.Number"/>, <see cref="MacroValueType.String"/>.
        /// </para>
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MacroValueType Type { get; set; }

        /// <summary>
        /// Gets or sets the Boolean value.
        /// <para>
        /// Only relevant when <see cref="Type"/> is <see cref="MacroValueType.Boolean"/>.
        /// </para>
        /// </summary>
        public bool BooleanValue { get; set; }

        /// <summary>
        /// Gets or sets the numeric value.
        /// <para>
        /// Only relevant when <see cref="Type"/> is <see cref="MacroValueType.Number"/>.
        /// </para>
        /// </summary>
        public double NumberValue { get; set; }

        /// <summary>
        /// Gets or sets the string value.
        /// <para>
        /// Only relevant when <see cref="Type"/> is <see cref="MacroValueType.String"/>.
        /// </para>
        /// </summary>
        public string StringValue { get; set; }

        /// <summary>
        /// Creates a null value.
        /// </summary>
        public static MacroScalarValue Null() => new MacroScalarValue();

        /// <summary>
        /// Creates a Boolean value.
        /// </summary>
        /// <param name="value">The Boolean value.</param>
        public static MacroScalarValue FromBoolean(bool value)
        {
            return new MacroScalarValue
            {
                Type = MacroValueType.Boolean,
                BooleanValue = value
            };
        }

        /// <summary>
        /// Creates a numeric value.
        /// </summary>
        /// <param name="value">The numeric value.</param>
        public static MacroScalarValue FromNumber(double value)
        {
            return new MacroScalarValue
            {
                Type = MacroValueType.Number,
                NumberValue = value
            };
        }

        /// <summary>
        /// Creates a string value.
        /// </summary>
        /// <param name="value">The string value.</param>
        public static MacroScalarValue FromString(string value)
        {
            return new MacroScalarValue
            {
                Type = MacroValueType.String,
                StringValue = value
            };
        }

        /// <summary>
        /// Creates a copy of the current scalar value.
        /// </summary>
        public MacroScalarValue Clone()
        {
            // Reference-type fields are shared rather than duplicated, but strings are immutable
            // so the copy cannot be changed through the original.
            return new MacroScalarValue
            {
                Type = Type,
                BooleanValue = BooleanValue,
                NumberValue = NumberValue,
                StringValue = StringValue
            };
        }

        /// <summary>
        /// Values of different types are never equal, so a Number 1 does not equal a String "1" or
        /// a Boolean true; only the payload that matches Type is compared.
        /// </summary>
        public bool Equals(MacroScalarValue other)
        {
            if (other is null || Type != other.Type)
            {
                return false;
            }

            // Payload fields that do not belong to Type are ignored, so a Null value with a
            // leftover NumberValue still equals any other Null.
            return Type switch
            {
                MacroValueType.Null => true,
                MacroValueType.Boolean => BooleanValue == other.BooleanValue,
                MacroValueType.Number => NumberValue == other.NumberValue,
                MacroValueType.String => string.Equals(StringValue, other.StringValue, StringComparison.Ordinal),
                _ => false
            };
        }

        /// <summary>
        /// Any object that is not a MacroScalarValue, including null, compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as MacroScalarValue);
        }

        /// <summary>
        /// Hashes only the fields that Equals compares, so equal values always hash alike even when
        /// their unused payload fields differ.
        /// </summary>
        public override int GetHashCode()
        {
            return Type switch
            {
                MacroValueType.Null => Type.GetHashCode(),
                MacroValueType.Boolean => HashCode.Combine(Type, BooleanValue),
                MacroValueType.Number => HashCode.Combine(Type, NumberValue),
                MacroValueType.String => HashCode.Combine(Type, StringValue),
                _ => Type.GetHashCode()
            };
        }

        /// <summary>
        /// Numbers use the invariant culture so 1.5 prints as "1.5" regardless of the machine's
        /// locale, and a null string prints as an empty string.
        /// </summary>
        public override string ToString()
        {
            return Type switch
            {
                MacroValueType.Null => "null",
                MacroValueType.Boolean => BooleanValue ? "true" : "false",
                MacroValueType.Number => NumberValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
                MacroValueType.String => StringValue ?? string.Empty,
                _ => string.Empty
            };
        }
    }

    /// <summary>
    /// Describes where a scalar value should be read from.
    /// </summary>
    public sealed class MacroValueSource
    {
        /// <summary>
        /// Gets or sets the kind of value source.
        /// <para>
        /// Allowed values: <see cref="MacroValueSourceType.Literal"/>, <see cref="MacroValueSourceType.Variable"/>, <see cref="MacroValueSourceType.DataPoint"/>.
        /// </para>
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MacroValueSourceType SourceType { get; set; }

        /// <summary>
        /// Gets or sets the typed literal value used when <see cref="SourceType"/> is <see cref="MacroValueSourceType.Literal"/>.
        /// Defaults to <see cref="MacroScalarValue.Null"/>.
        /// </summary>
        public MacroScalarValue LiteralValue { get; set; } = MacroScalarValue.Null();

        /// <summary>
        /// Gets or sets the name of the variable to read from when
        /// <see cref="SourceType"/> is <see cref="MacroValueSourceType.Variable"/>.
        /// </summary>
        public string VariableName { get; set; }

        /// <summary>
        /// Gets or sets the typed runtime data point to read from when
        /// <see cref="SourceType"/> is <see cref="MacroValueSourceType.DataPoint"/>.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MacroDataPoint DataPoint { get; set; }

        /// <summary>
        /// Creates a literal value source.
        /// </summary>
        /// <param name="value">The literal value.</param>
        public static MacroValueSource Literal(MacroScalarValue value)
        {
            // The literal is cloned so later changes to the caller's instance do not alter this
            // source; a null argument becomes a Null value.
            return new MacroValueSource
            {
                SourceType = MacroValueSourceType.Literal,
                LiteralValue = value?.Clone() ?? MacroScalarValue.Null()
            };
        }

        /// <summary>
        /// Creates a variable-backed value source.
        /// </summary>
        /// <param name="variableName">The variable name to read from.</param>
        public static MacroValueSource Variable(string variableName)
        {
            // The name is stored as given; null or empty names are not rejected here.
            return new MacroValueSource
            {
                SourceType = MacroValueSourceType.Variable,
                VariableName = variableName
            };
        }

        /// <summary>
        /// Creates a data-point-backed value source.
        /// </summary>
        /// <param name="dataPoint">The data point to read from.</param>
        public static MacroValueSource DataPointValue(MacroDataPoint dataPoint)
        {
            return new MacroValueSource
            {
                SourceType = MacroValueSourceType.DataPoint,
                DataPoint = dataPoint
            };
        }
    }
}
