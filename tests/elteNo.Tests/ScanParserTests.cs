/*
 * The rules the scanning tasks rest on: option syntax, comments of C text, include lines,
 * expectations, ".name" sections, metadata chunks and file globbing.
 */
using System.IO;
using System.Linq;
using HalwayiCore;
using HalwayiCore.Code.Types;
using HalwayiCore.Flavours;
using HalwayiCore.Parsers;
using HalwayiCore.Utils;
using Xunit;

namespace elteNo.Tests
{
    public class ScanParserTests
    {
        /// <summary>
        /// One parser is shared by every test in the class.
        /// </summary>
        private static readonly CFileParser parser = new CFileParser(new OptionParser());

        [Fact]
        public void Option_syntax_quotes_separators_words_and_flags()
        {
            // Only tokens that start with exactly two dashes and a name count, so "prose", the
            // bare "--", "---x" and "words" give no option. Values split at ";" and ",", but a
            // quoted value is kept whole with its commas. "--empty=" still gives a key.
            Option[] options = new OptionParser().ParseOptions("prose -- ---x --Ignore --only=A;b,C --inject=\"void f(int a, int b);\" --empty= words");

            Assert.Equal(new[] { "Ignore", "only", "inject", "empty" }, options.Select(o => o.Key));
            Assert.Equal(new[] { "A", "b", "C" }, options[1].Values);
            // ValuesDowncased lowers each value. KeyValuePair rejoins the values with commas, and
            // a flag's pair is just its key.
            Assert.Equal(new[] { "a", "b", "c" }, options[1].ValuesDowncased);
            Assert.Equal(new[] { "void f(int a, int b);" }, options[2].Values);
            Assert.Equal("only=A,b,C", options[1].KeyValuePair);
            Assert.Equal("Ignore", options[0].KeyValuePair);
            // ContainsOnlyFlag matches the key ignoring case and is false for a key that carries
            // values.
            Assert.True(Option.ContainsOnlyFlag(options, "ignore"));
            Assert.False(Option.ContainsOnlyFlag(options, "only"));
        }

        [Fact]
        public void AllOptions_first_word_skipping_and_aliases()
        {
            OptionParser options = new OptionParser();
            // The second argument counts leading words to skip. With 0, "feature" is taken as
            // Arg0; with 1 it is skipped. A string that starts with an option has no Arg0.
            AllOptions with_word = options.ParseAllOptions("feature --platform=pc --platforms=arm", 0);
            Assert.True(with_word.HasArg0);
            Assert.False(options.ParseAllOptions("feature --platform=pc", 1).HasArg0);
            Assert.False(options.ParseAllOptions("--variants=x y", 0).HasArg0);
            // FindOption matches the aliases ignoring case and returns the earliest matching
            // option in the text, here --platform=pc rather than --platforms=arm.
            Assert.Equal("pc", with_word.FindOption(new[] { "PLATFORMS", "platform" }).Values[0]);
            Assert.Null(with_word.FindOption(new[] { "variants" }));
            // Skipping one word drops "--a=1" even though it is an option.
            Assert.Null(options.ParseAllOptions("--a=1 --b", 1).FindOption(new[] { "a" }));
        }

        [Fact]
        public void Comments_skip_literals_and_know_whether_they_span_lines()
        {
            // The comment opener inside the string literal and the quote inside the char literal
            // must not start or end anything. The leading asterisks of the doc comment are
            // stripped from its lines.
            string code = "char *u = \"http://x /* no */\"; char c = '\"'; // one --a\n/* two --b */\n/** \n * three\n * --c\n */\n";

            var blocks = parser.ParseExecutableBlocks(code);
            Assert.Equal(new[] { "one --a", "two --b", "three" }, blocks.Select(b => b.Lines[0]));
            // Only the comment spanning several lines is multiline; the one-line block comment is
            // not.
            Assert.Equal(new[] { false, false, true }, blocks.Select(b => b.IsMultiline));
            Assert.Equal(new[] { "three", "--c" }, blocks[2].Lines);
            // Both block comments are counted here, whether or not they span lines.
            Assert.Equal(2, parser.GetMultilineCommentedBlocks(code).Count);
            // The keyword "THREE" finds the comment holding "three", so this search ignores case.
            Assert.Single(parser.ParseMultilineExecutableBlocks(code, "THREE"));
            // Text from // to the end of each line goes while the line break stays, and the //
            // inside a string literal is kept.
            Assert.Equal("a = \"//b\"; \nc;", parser.RemoveAllSingleLineComments("a = \"//b\"; // gone\nc;// gone"));
        }

        [Fact]
        public void Include_lines_with_spaces_comments_and_commented_out_ones()
        {
            // Spaces around # and include are allowed. An include behind // is skipped, and a
            // #define naming a header is not an include.
            IncludedFile[] files = parser.GetIncludedFileListWithMetadata("  #  include <stdio.h>/* --a */\r\n// #include \"old.h\"\n#include \"x.h\" // --b=1 // --c\n#define INC \"y.h\"\n");

            Assert.Equal(new[] { "stdio.h", "x.h" }, files.Select(f => f.Name));
            Assert.Equal("--a", files[0].Metadata);
            // RawLine loses the leading spaces and the CRLF but keeps the spacing inside the line.
            Assert.Equal("#  include <stdio.h>/* --a */", files[0].RawLine);
            // Options from two // comments on one include line are both read.
            Assert.Equal(new[] { "b", "c" }, files[1].Options.Select(o => o.Key));
        }

        [Fact]
        public void Expectations_take_only_the_comment_right_above_a_test_definition()
        {
            // test_proto is only a declaration and helper_c lacks the prefix, so neither is
            // listed. The --x comment reaches no test because "int y;" stands between it and
            // test_b.
            string source = "void test_proto(void);\n// prose\n// --skip\nstatic void test_a( void )\n{\n}\n/* --x */\nint y;\nvoid test_b() {}\nvoid helper_c(void) {}\n";
            var expectations = new ExpectationsParser(parser, new OptionParser()).ParseExpectations(source, "test_");

            Assert.Equal(new[] { "test_a --skip", "test_b" }, expectations.Select(e => e.ToString()));
        }

        [Fact]
        public void Sections_start_at_dot_name_lines_and_empty_ones_are_kept()
        {
            // A section starts only where a line, after any comment asterisk, is a dot and a
            // single name. So "about .fast things" and ".not a section" start none, and the latter
            // stays a line of fast. "X=1" loses its indent, the blank line is dropped, and the
            // empty section is kept.
            string block = "\n * about .fast things\n * .fast\n *   X=1\n\n * .not a section\n .empty\n";
            var sections = new MetaScriptParser().ParseSections(block);

            Assert.Equal(new[] { "fast", "empty" }, sections.Select(s => s.Name));
            Assert.Equal(new[] { "X=1", ".not a section" }, sections[0].Lines);
            // Encoded flavours join each section's dotted name and lines with newlines; the empty
            // section ends in its own newline.
            Assert.Equal(new[] { ".fast\nX=1\n.not a section", ".empty\n" }, new TestFlavours(new MetaScriptParser()).GetEncodedFlavours(new[] { block }));
        }

        [Fact]
        public void Metadata_chunks_are_read_back_per_file()
        {
            // Chunks are "file|metadata". The lookup ignores case and treats backslash and slash
            // alike, and it joins every matching chunk's metadata with a space. "spi.h" alone
            // matches neither drv entry, giving an empty string.
            string[] chunks = { "drv/spi.h|--a", "uart.h|--b", "DRV/SPI.H|--c=1" };

            Assert.Equal("--a --c=1", MetadataParser.ParseFromString("drv\\spi.h", chunks));
            Assert.Equal("", MetadataParser.ParseFromString("spi.h", chunks));
        }

        [Fact]
        public void FileGlobber_without_recursion_keeps_only_files_directly_in_root()
        {
            string root = TestDir.Create();
            // root + "x/c.c" has no separator after root, and even the recursive search leaves it
            // out, so it is not treated as lying under root.
            string[] files = { Path.Combine(root, "a.c"), Path.Combine(root, "sub", "b.c"), root + "x/c.c", Path.Combine(root, "a.h") };

            // "?" matches one character, so a.c is found; without recursion sub/b.c is dropped, as
            // is a.h, which fails the glob.
            Assert.Equal(new[] { files[0] }, new FileGlobber().ResolveFiles(files, "?.c", root, false));
            Assert.Equal(new[] { files[0], files[1] }, new FileGlobber().ResolveFiles(files, "*.c", root, true));
        }
    }
}
