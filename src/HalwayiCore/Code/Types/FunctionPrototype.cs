/*
 * A C function as a mock tool takes it: return type, name and typed parameters. Made from a
 * function-like #define (its replacement text kept in Body); ToString() is the C prototype,
 * e.g. "int uart_is_ready(void);".
 */
using System.Collections.Generic;

namespace HalwayiCore.Code.Types
{
    public class FunctionPrototype
    {
        public string ReturnType { get; set; }
        public string Name { get; private set; }
        public List<string> ParameterNames { get; private set; }
        public List<string> ParameterTypes { get; private set; }
        public string Body { get; private set; }

        // Parameters start untyped (""): CParserUtils.DetectParameterTypes gives them their types.
        public FunctionPrototype(string name, List<string> parameter_names, string body)
        {
            ReturnType = "void";
            Name = name;
            ParameterNames = parameter_names;
            ParameterTypes = new List<string>();
            foreach (string parameter in parameter_names)
                ParameterTypes.Add(string.Empty);
            Body = body;
        }

        public override string ToString()
        {
            List<string> parameters = new List<string>();
            for (int i = 0; i < ParameterNames.Count; i++)
                parameters.Add(ParameterTypes[i].EndsWith("*") ? ParameterTypes[i] + ParameterNames[i] : ParameterTypes[i] + " " + ParameterNames[i]);
            string list = parameters.Count == 0 ? "void" : string.Join(", ", parameters);
            return ReturnType + " " + Name + "(" + list + ");";
        }
    }
}
