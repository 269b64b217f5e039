/*
 * Turns a metadata string into options (see OptionParser).
 */
namespace HalwayiCore.Parsers
{
    public interface IOptionParser
    {
        Option[] ParseOptions(string text);

        AllOptions ParseAllOptions(string text, int skip_tokens);
    }
}
