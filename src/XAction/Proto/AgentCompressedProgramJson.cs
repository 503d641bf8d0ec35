/*
 * Converts the agent program, step and variable protobuf messages into Newtonsoft JSON trees by
 * formatting each to JSON text with one shared formatter, then parsing that text.
 */
using Google.Protobuf;
using Newtonsoft.Json.Linq;
using QuickerRpc.AgentModel.Proto.V1;

namespace QuickerRpc.AgentModel.XAction.Proto
{
    /// <summary>
    /// Protobuf → <see cref="JObject"/> using the official JSON formatter (default values are not written).
    /// </summary>
    public static class AgentCompressedProgramJson
    {
        /// <summary>
        /// Shared by all three overloads; because defaults are omitted, readers of the result must
        /// treat a missing property as the field's default value.
        /// </summary>
        private static readonly JsonFormatter Formatter = new JsonFormatter(new JsonFormatter.Settings(false));

        public static JObject ToJObject(AgentCompressedProgram program)
        {
            // The text follows the protobuf JSON mapping, so properties carry lowerCamel JSON
            // field names.
            return JObject.Parse(Formatter.Format(program));
        }

        public static JObject ToJObject(AgentCompressedStep step)
        {
            return JObject.Parse(Formatter.Format(step));
        }

        public static JObject ToJObject(AgentCompressedVariable variable)
        {
            return JObject.Parse(Formatter.Format(variable));
        }
    }
}
