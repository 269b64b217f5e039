# Stand-in for Unity's runner generator, the ruby script TestRunnerGeneratorTask runs from ScriptPath:
#   ruby generate_test_runner.rb "test_calc.c" "runner.c" [--plugins=p1,p2] [--includes=a.h,b.h]
# Writes a runner whose main() runs each test function (void test...(void)) of the test file,
# calling setUp/tearDown where the file defines them. Plugins: cexception (each test inside
# Try/Catch, an exception fails it), expect_exception (a test whose comment right above holds
# --expect_exception=NAME must throw NAME), enforce_strict_ordering (defines and clears before each
# test the call counters that mocks made with --enforce_strict_ordering check their order by).
# Prints nothing on success; exits non-zero with a message when it fails.
require_relative 'c_functions'

test, options = CFunctions.command_line(ARGV)
runner = ARGV[1]
abort "generate_test_runner: no test file given" unless test
abort "generate_test_runner: cannot read #{test}" unless File.file?(test)
abort "generate_test_runner: no runner file given" unless runner && !runner.start_with?('--')

plugins = options['plugins'].is_a?(String) ? options['plugins'].split(',') : []
includes = options['includes'].is_a?(String) ? options['includes'].split(',') : []
exceptions = (plugins & %w[cexception expect_exception]).any?
ordered = plugins.include?('enforce_strict_ordering')

text = File.read(test)
defined = CFunctions.functions(text).select { |f| f.defined && f.params.empty? && f.return_type == 'void' }.map(&:name)
tests = defined.grep(/\Atest/i)
fixtures = %w[setUp tearDown] & defined
line_of = ->(name) { (text.lines.index { |l| l =~ /\bvoid\s+#{name}\s*\(/ } || 0) + 1 }
expected = lambda do |name|
  m = text.match(%r{(//[^\n]*|/\*(?:(?!\*/).)*\*/)\s*void\s+#{name}\s*\(}m)
  plugins.include?('expect_exception') && m && m[1][/--expect_exception=(\w+)/, 1] || 'CEXCEPTION_NONE'
end

r = ["/* Test runner for #{File.basename(test)}, made by the generate_test_runner.rb stand-in." \
     "#{plugins.empty? ? '' : ' Plugins: ' + plugins.join(', ') + '.'} */", '#include "unity.h"']
r << '#include "CException.h"' if exceptions
includes.each { |file| r << "#include \"#{file}\"" }
r << ''
(fixtures + tests).each { |name| r << "void #{name}(void);" }
r << '' << 'int GlobalExpectCount;' << 'int GlobalVerifyOrder;' if ordered
r << '' << "static void run_test(void (*test)(void), const char *name, int line#{exceptions ? ', CEXCEPTION_T expected' : ''})"
r << '{' << '    Unity.CurrentTestName = name;' << '    Unity.CurrentTestLineNumber = line;' << '    Unity.NumberOfTests++;'
r << '    GlobalExpectCount = 0;' << '    GlobalVerifyOrder = 0;' if ordered
r << '    if (TEST_PROTECT())' << '    {'
if exceptions
  r << '        CEXCEPTION_T e = CEXCEPTION_NONE;' << '        Try' << '        {'
  r << '            setUp();' if fixtures.include?('setUp')
  r << '            test();' << '        }' << '        Catch(e)' << '        {' << '        }'
  r << '        if (e != expected)' << '            TEST_FAIL_MESSAGE("Not the exception expected");'
else
  r << '        setUp();' if fixtures.include?('setUp')
  r << '        test();'
end
r << '    }'
r << '    if (TEST_PROTECT())' << '        tearDown();' if fixtures.include?('tearDown')
r << '    UnityConcludeTest();' << '}' << '' << 'int main(void)' << '{' << "    UnityBegin(\"#{File.basename(test)}\");"
tests.each { |name| r << "    run_test(#{name}, \"#{name}\", #{line_of.(name)}#{exceptions ? ', ' + expected.(name) : ''});" }
r << '    return UnityEnd();' << '}'

CFunctions.write(runner, r)
