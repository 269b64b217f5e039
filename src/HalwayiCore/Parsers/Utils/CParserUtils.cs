/*
 * Turns the prototypes read from function-like #defines into C prototypes a mock tool can take:
 * a return type for the macros that ask something, a type for each parameter, and the macros
 * that can be no C function left out.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HalwayiCore.Code.Types;

namespace HalwayiCore.Parsers.Utils
{
    public class CParserUtils
    {
        // Words that make a name ask something (uart_is_ready, hasData, get_count): such a macro
        // gives a value.
        private static readonly HashSet<string> interrogative_words = new HashSet<string> { "is", "has", "have", "can", "are", "was", "does", "did", "should", "get" };

        // Parameter names taken for pointers; every other parameter is an int.
        private static readonly Regex pointer_name = new Regex(@"^(p|ptr|buf|buffer|data|str|p_\w+|ptr_\w+|\w+_(ptr|buf|buffer|str|p))$", RegexOptions.IgnoreCase);

        private static readonly Regex identifier = new Regex(@"^[A-Za-z_]\w*$");

        private static readonly HashSet<string> keywords = new HashSet<string> {
            "auto", "break", "case", "char", "const", "continue", "default", "do", "double", "else", "enum",
            "extern", "float", "for", "goto", "if", "inline", "int", "long", "register", "restrict", "return",
            "short", "signed", "sizeof", "static", "struct", "switch", "typedef", "union", "unsigned", "void",
            "volatile", "while", "_Bool", "_Complex", "_Imaginary" };

        // An interrogator returns an int; the others stay void.
        public void DetectInterrogators(List<FunctionPrototype> prototypes)
        {
            foreach (FunctionPrototype prototype in prototypes)
                foreach (string word in words_of(prototype.Name))
                    if (interrogative_words.Contains(word))
                        prototype.ReturnType = "int";
        }

        public void DetectParameterTypes(List<FunctionPrototype> prototypes)
        {
            foreach (FunctionPrototype prototype in prototypes)
                for (int i = 0; i < prototype.ParameterNames.Count; i++)
                    prototype.ParameterTypes[i] = pointer_name.IsMatch(prototype.ParameterNames[i]) ? "void *" : "int";
        }

        // Those that can be C functions, each name once: no keywords or non-identifiers as names,
        // no variadic or untyped parameters, none repeated, none pasted (##) or stringized (#).
        public List<FunctionPrototype> FilterIllegalFunctions(List<FunctionPrototype> prototypes)
        {
            List<FunctionPrototype> legal = new List<FunctionPrototype>();
            HashSet<string> names = new HashSet<string>();
            foreach (FunctionPrototype prototype in prototypes)
                if (is_legal(prototype) && names.Add(prototype.Name))
                    legal.Add(prototype);
            return legal;
        }

        private static bool is_legal(FunctionPrototype prototype)
        {
            if (!is_name(prototype.Name))
                return false;
            HashSet<string> seen = new HashSet<string>();
            for (int i = 0; i < prototype.ParameterNames.Count; i++)
            {
                string parameter = prototype.ParameterNames[i];
                if (!is_name(parameter) || !seen.Add(parameter) || prototype.ParameterTypes[i].Length == 0)
                    return false;
                string p = Regex.Escape(parameter);
                if (Regex.IsMatch(prototype.Body ?? string.Empty, @"(#\s*" + p + @"\b)|(\b" + p + @"\s*##)"))
                    return false;
            }
            return true;
        }

        private static bool is_name(string name)
        {
            return identifier.IsMatch(name) && !keywords.Contains(name);
        }

        // The words of a snake_case or camelCase name, in lower case.
        private static List<string> words_of(string name)
        {
            List<string> words = new List<string>();
            foreach (string part in name.Split('_'))
                foreach (Match word in Regex.Matches(part, @"[A-Z]?[a-z0-9]+|[A-Z]+(?![a-z])"))
                    words.Add(word.Value.ToLower());
            return words;
        }
    }
}
