/*
 * A test case and the options of the comment right above it. ToString is its line in the
 * expectations file: the test name, then each option as --key or --key=v1,v2.
 */
namespace HalwayiCore.Parsers
{
    public class TestCaseExpectation
    {
        public string Name { get; private set; }
        public Option[] Options { get; private set; }

        public TestCaseExpectation(string name, Option[] options)
        {
            Name = name;
            Options = options;
        }

        public override string ToString()
        {
            string line = Name;
            foreach (Option option in Options)
                line += " --" + option.KeyValuePair;
            return line;
        }
    }
}
