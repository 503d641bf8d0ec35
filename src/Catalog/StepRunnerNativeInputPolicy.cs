/*
 * Reads a fixed set of public instance properties from any object through reflection and turns
 * them into nullable values, string lists and "known" flags, so a caller can tell a value that was
 * read from one that could not be determined. Capture is the entry point and hands off to
 * CaptureCore, whose helpers report failure through return values instead of throwing. Each group
 * of properties sets its own known flag, and PolicyKnown combines the core reads with two of those
 * flags. A separate static method looks at a runner's type hierarchy and returns a reason code
 * when visibility cannot be judged without more context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace QuickerRpc.AgentModel.Catalog
{
    public sealed class StepRunnerNativeInputPolicy
    {
        public IList<string> ValidFor { get; private set; } = new List<string>();

        public IList<string> InvalidFor { get; private set; } = new List<string>();

        public int? VarType { get; private set; }
        public int? VariableMode { get; private set; }
        public bool? AllowInput { get; private set; }
        public bool? IsControlField { get; private set; }
        public int? InputSources { get; private set; }
        public int? EditorHint { get; private set; }
        /// <summary>
        /// True only when InputSources and EditorHint were each either missing as a property or
        /// read as an enum inside its allowed range.
        /// </summary>
        public bool OptionalPolicyKnown { get; private set; }
        public bool VisibilityKnown { get; private set; }
        public bool SelectionKnown { get; private set; }
        public IList<string> Options { get; private set; } = new List<string>();
        public bool HasValidFor { get; private set; }
        public bool HasInvalidFor { get; private set; }
        public string DefaultControlValue { get; private set; }
        public string VisibleExpression { get; private set; }
        public bool PolicyKnown
        {
            get
            {
                // VisibilityKnown is not part of this check. VariableMode must also fall between 0
                // and 3, so a value of 4 makes this false even when every other read succeeded.
                return VarType.HasValue &&
                    VariableMode.HasValue &&
                    VariableMode.Value >= 0 &&
                    VariableMode.Value <= 3 &&
                    AllowInput.HasValue &&
                    IsControlField.HasValue &&
                    OptionalPolicyKnown &&
                    SelectionKnown;
            }
        }

        /// <summary>
        /// Matches by simple type name only, so an interface or base class with that name from any
        /// namespace counts. A null runner throws on GetType, which lands in the catch and returns
        /// the unknown reason; null means neither name was found.
        /// </summary>
        public static string CaptureRunnerVisibilityUnknownReason(object runner)
        {
            try
            {
                Type type = runner.GetType();
                foreach (Type contract in type.GetInterfaces())
                {
                    if (contract.Name == "IMultiOperationStep")
                    {
                        return "NATIVE_OPERATION_MEMBERSHIP_REQUIRES_CONTEXT";
                    }
                }

                // The walk starts at the runner's own type, so a type named BaseMultiOperationStep
                // matches itself.
                for (Type current = type; current != null; current = current.BaseType)
                {
                    if (current.Name == "BaseMultiOperationStep")
                    {
                        return "NATIVE_OPERATION_MEMBERSHIP_REQUIRES_CONTEXT";
                    }
                }

                return null;
            }
            catch
            {
                return "NATIVE_RUNNER_VISIBILITY_UNKNOWN";
            }
        }

        /// <summary>
        /// Any exception escaping CaptureCore yields an empty instance: nullable values null, flags
        /// false and lists empty, so PolicyKnown is false.
        /// </summary>
        public static StepRunnerNativeInputPolicy Capture(object definition)
        {
            try
            {
                return CaptureCore(definition);
            }
            catch
            {
                return new StepRunnerNativeInputPolicy
                {
                };
            }
        }

        private static StepRunnerNativeInputPolicy CaptureCore(object definition)
        {
            var policy = new StepRunnerNativeInputPolicy
            {
                VarType = ReadEnum(definition, "Type"),
                VariableMode = ReadEnum(definition, "VariableMode"),
                AllowInput = ReadBool(definition, "AllowInput"),
                IsControlField = ReadBool(definition, "IsControlField"),
            };
            int? inputSources;
            // A missing property counts as present with a null value, while a property that exists
            // but is not an enum makes this false.
            var presentSources = OptionalEnum(definition, "InputSources", out inputSources);
            int? hint;
            var presentHint = OptionalEnum(definition, "EditorHint", out hint);
            policy.InputSources = inputSources;
            policy.EditorHint = hint;
            // A null value passes the range test because OptionalEnum leaves it null only when the
            // property is missing. For example, InputSources 64 or EditorHint 3 makes the flag
            // false even though both values are stored.
            policy.OptionalPolicyKnown = presentSources &&
                presentHint &&
                (!inputSources.HasValue || (inputSources.Value >= 0 && inputSources.Value <= 63)) &&
                (!hint.HasValue || (hint.Value >= 0 && hint.Value <= 2));
            IList<string> options;
            // Options may hold a partial list when this returns false, because rows read before a
            // bad row stay in it.
            policy.SelectionKnown = ReadOptions(
                definition,
                out options);
            policy.Options = options;

            object rawDefault;
            // DefaultControlValue stays null when the property is missing or unreadable, or when
            // its value has a type NativeDefaultLiteral does not handle.
            if (TryRead(definition, "DefaultValue", out rawDefault))
            {
                policy.DefaultControlValue = NativeDefaultLiteral(rawDefault);
            }

            IList<string> validFor, invalidFor;
            bool hasValidFor, hasInvalidFor;
            // The known flag and the present flag are separate. A null list is known but not
            // present, while a non-string item makes the list unknown but present, keeping the
            // items read before it.
            var validListKnown = ReadStrings(
                definition,
                "ValidForList",
                out validFor,
                out hasValidFor);
            var invalidListKnown = ReadStrings(
                definition,
                "InvalidForList",
                out invalidFor,
                out hasInvalidFor);
            object rawVisible;
            var visibleExpressionKnown = TryRead(definition, "VisibleExpression", out rawVisible) &&
                (rawVisible == null || rawVisible is string);
            // VisibleWhen must be missing or read as null for visibility to count as known.
            var visibleExpressionAbsent = OptionalNull(definition, "VisibleWhen");
            policy.ValidFor = validFor;
            policy.InvalidFor = invalidFor;
            policy.HasValidFor = hasValidFor;
            policy.HasInvalidFor = hasInvalidFor;
            policy.VisibleExpression = rawVisible as string;
            policy.VisibilityKnown = validListKnown &&
                invalidListKnown &&
                visibleExpressionKnown &&
                visibleExpressionAbsent;
            return policy;
        }

        /// <summary>
        /// Booleans become lowercase "true" or "false" rather than the "True" form given by
        /// bool.ToString. Numbers use the invariant culture, so 1.5 is always "1.5". An enum is
        /// formatted through its IConvertible implementation, which gives its name. Any other type
        /// returns null.
        /// </summary>
        private static string NativeDefaultLiteral(object value)
        {
            string text = value as string;
            if (text != null)
            {
                return text;
            }

            if (value is bool boolean)
            {
                return boolean ? "true" : "false";
            }

            if (value is Enum ||
                value is byte ||
                value is sbyte ||
                value is short ||
                value is ushort ||
                value is int ||
                value is uint ||
                value is long ||
                value is ulong ||
                value is float ||
                value is double ||
                value is decimal ||
                value is char)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            return null;
        }

        /// <summary>
        /// Only public, readable, non-indexed instance properties are read. A getter exception or
        /// an ambiguous property lookup is caught and reported as false, with value left null.
        /// </summary>
        private static bool TryRead(object target, string name, out object value)
        {
            value = null;
            try
            {
                PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property == null || property.GetIndexParameters().Length != 0 || !property.CanRead)
                {
                    return false;
                }

                value = property.GetValue(target);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool? ReadBool(object target, string name)
        {
            object value;
            // Returns null both when the property cannot be read and when its value is not a bool.
            return TryRead(target, name, out value) && value is bool ? (bool)value : (bool?)null;
        }

        /// <summary>
        /// Accepts only values typed as an enum, not plain integers. An enum whose underlying value
        /// does not fit in an int makes Convert throw OverflowException, which is turned into null.
        /// </summary>
        private static int? ReadEnum(object target, string name)
        {
            object value;
            if (!TryRead(target, name, out value) || !(value is Enum))
            {
                return null;
            }

            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The return value means "acceptable": a missing property gives true with null, and a
        /// present property that is not an enum gives false.
        /// </summary>
        private static bool OptionalEnum(object target, string name, out int? value)
        {
            value = null;
            try
            {
                if (target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance) == null)
                {
                    return true;
                }

                value = ReadEnum(target, name);
                return value.HasValue;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the property is missing or reads as null. A property that exists but cannot be
        /// read gives false.
        /// </summary>
        private static bool OptionalNull(object target, string name)
        {
            try
            {
                object value;
                return target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance) == null ||
                    (TryRead(target, name, out value) && value == null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The return value says whether the list could be read. A missing property gives false,
        /// and a null value gives true with an empty list.
        /// </summary>
        private static bool ReadStrings(
            object target,
            string name,
            out IList<string> result,
            out bool present)
        {
            result = new List<string>();
            present = false;
            object value;
            if (!TryRead(target, name, out value))
            {
                return false;
            }

            if (value == null)
            {
                return true;
            }
            present = true;
            // A string is itself an IEnumerable of chars, so it is excluded here and rejected as a
            // list.
            var enumerable = value as string == null
                ? value as IEnumerable
                : null;
            if (enumerable == null)
            {
                return false;
            }

            foreach (object item in enumerable)
            {
                string text = item as string;
                if (text == null)
                {
                    return false;
                }

                result.Add(text);
            }

            return true;
        }

        /// <summary>
        /// Each row must be non-null and expose a readable Value property holding a string. The
        /// first row that fails stops the read and returns false, keeping the values gathered so
        /// far.
        /// </summary>
        private static bool ReadOptions(
            object target,
            out IList<string> result)
        {
            result = new List<string>();
            object value;
            if (!TryRead(target, "SelectionItems", out value))
            {
                return false;
            }
            if (value == null)
            {
                return true;
            }

            var enumerable = value as string == null
                ? value as IEnumerable
                : null;
            if (enumerable == null)
            {
                return false;
            }
            foreach (object row in enumerable)
            {
                object rawValue;
                string optionValue;
                if (row == null ||
                    !TryRead(row, "Value", out rawValue) ||
                    (optionValue = rawValue as string) == null)
                {
                    return false;
                }

                result.Add(optionValue);
            }
            return true;
        }
    }
}
