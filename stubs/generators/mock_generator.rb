# Stand-in for the mock generator, the ruby script CreateMocksInParallelTask runs:
#   ruby mock_generator.rb "uart.h" --mock_path="dir" [--mock_prefix=mock_] [--ignore=f,g]
#        [--inject="int f(void);..."] [--enforce_strict_ordering]
# Writes dir/<prefix>uart.h and dir/<prefix>uart.c: for each function uart.h declares (and each
# injected prototype, its macro #undef'd), Expect/ExpectAndReturn functions and a mock that checks
# its calls (Unity's TEST_FAIL_MESSAGE), with <prefix>uart_Init/Verify/Destroy. Ignored functions
# are left out. Prints nothing on success; exits non-zero with a message when it fails.
require_relative 'c_functions'

header, options = CFunctions.command_line(ARGV)
abort "mock generator: no header given" unless header
abort "mock generator: cannot read #{header}" unless File.file?(header)
abort "mock generator: no --mock_path given" unless options['mock_path'].is_a?(String)

prefix = options['mock_prefix'].is_a?(String) ? options['mock_prefix'] : 'mock_'
ignored = options['ignore'].is_a?(String) ? options['ignore'].split(/[,;]/) : []
ordered = options.key?('enforce_strict_ordering')
injected = options['inject'].is_a?(String) ? CFunctions.functions(options['inject']) : []
functions = (CFunctions.functions(File.read(header)).reject(&:defined) + injected)
            .uniq(&:name).reject { |f| ignored.include?(f.name) }

base = File.basename(header, '.*')
module_name = prefix + base
guard = module_name.upcase.gsub(/\W/, '_') + '_H'
declare = ->(f) { f.params.empty? ? 'void' : f.params.map { |t, n| "#{t} #{n}" }.join(', ') }
expect_args = lambda do |f|
  args = f.params.map { |t, n| "#{t} #{n}" }
  args << "#{f.return_type} cmock_to_return" unless f.return_type == 'void'
  args.empty? ? 'void' : args.join(', ')
end
expect_name = ->(f) { f.name + (f.return_type == 'void' ? '_Expect' : '_ExpectAndReturn') }

h = ["/* Mock of #{File.basename(header)}, made by the mock generator stand-in. */",
     "#ifndef #{guard}", "#define #{guard}", '', "#include \"#{File.basename(header)}\"", '']
injected.each { |f| h << "#undef #{f.name}" << "#{f.return_type} #{f.name}(#{declare.(f)});" }
h << '' << "void #{module_name}_Init(void);" << "void #{module_name}_Verify(void);" << "void #{module_name}_Destroy(void);"
functions.each { |f| h << "void #{expect_name.(f)}(#{expect_args.(f)});" }
h << '' << '#endif'

c = ["/* Mock of #{File.basename(header)}, made by the mock generator stand-in. */",
     '#include <string.h>', '#include "unity.h"', "#include \"#{module_name}.h\"", '',
     '#define MOCK_MAX_CALLS 16']
c << 'extern int GlobalExpectCount;' << 'extern int GlobalVerifyOrder;' if ordered
functions.each do |f|
  fields = f.params.map { |t, n| "#{t.include?('*') ? t : t.sub(/\Aconst\s+/, '')} #{n};" }
  fields << "#{f.return_type} cmock_to_return;" unless f.return_type == 'void'
  fields << 'int order;' if ordered
  fields << 'char unused;' if fields.empty?
  state = "#{f.name}_mock"
  c << '' << "typedef struct { #{fields.join(' ')} } #{f.name}_call;"
  c << "static struct { int expected; int called; #{f.name}_call calls[MOCK_MAX_CALLS]; } #{state};" << ''
  c << "void #{expect_name.(f)}(#{expect_args.(f)})" << '{'
  c << "    #{f.name}_call *call = &#{state}.calls[#{state}.expected];"
  c << "    if (#{state}.expected == MOCK_MAX_CALLS)" << "        TEST_FAIL_MESSAGE(\"#{f.name}: too many calls expected\");"
  f.params.each { |_, n| c << "    memcpy(&call->#{n}, &#{n}, sizeof(#{n}));" }
  c << '    call->cmock_to_return = cmock_to_return;' unless f.return_type == 'void'
  c << '    call->order = ++GlobalExpectCount;' if ordered
  c << "    #{state}.expected++;" << '}' << ''
  c << "#{f.return_type} #{f.name}(#{declare.(f)})" << '{'
  c << "    #{f.name}_call *call = &#{state}.calls[#{state}.called];"
  c << "    if (#{state}.called == #{state}.expected)" << "        TEST_FAIL_MESSAGE(\"#{f.name}: called more times than expected\");"
  f.params.each do |_, n|
    c << "    if (memcmp(&call->#{n}, &#{n}, sizeof(#{n})) != 0)"
    c << "        TEST_FAIL_MESSAGE(\"#{f.name}: argument #{n} is not the one expected\");"
  end
  c << '    if (call->order != ++GlobalVerifyOrder)' << "        TEST_FAIL_MESSAGE(\"#{f.name}: called out of order\");" if ordered
  c << "    #{state}.called++;"
  c << '    return call->cmock_to_return;' unless f.return_type == 'void'
  c << '}'
end
c << '' << "void #{module_name}_Init(void)" << '{'
functions.each { |f| c << "    memset(&#{f.name}_mock, 0, sizeof(#{f.name}_mock));" }
c << '}' << '' << "void #{module_name}_Verify(void)" << '{'
functions.each do |f|
  c << "    if (#{f.name}_mock.called != #{f.name}_mock.expected)"
  c << "        TEST_FAIL_MESSAGE(\"#{f.name}: called fewer times than expected\");"
end
c << '}' << '' << "void #{module_name}_Destroy(void)" << '{' << "    #{module_name}_Init();" << '}'

Dir.mkdir(options['mock_path']) unless Dir.exist?(options['mock_path'])
CFunctions.write(File.join(options['mock_path'], module_name + '.h'), h)
CFunctions.write(File.join(options['mock_path'], module_name + '.c'), c)
