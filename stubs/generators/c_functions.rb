# Shared by the stand-ins beside it (mock_generator.rb, cstub): reads the functions a C text
# declares or defines, and the --key=value options of a command line.
module CFunctions
  Function = Struct.new(:return_type, :name, :params, :defined) # params: [[type, name], ...]

  TYPE_WORDS = %w[void char short int long float double signed unsigned const volatile struct union enum].freeze

  # The text with comments, preprocessor lines and bodies ({...} becomes '@') taken out.
  def self.top_level(text)
    code = text.gsub(%r{/\*.*?\*/}m, ' ').gsub(%r{//[^\n]*}, '')
    code = code.gsub(/^[ \t]*#(?:[^\n]*\\\n)*[^\n]*/, '').gsub(/extern\s*"C"\s*\{/, '')
    nil while code.gsub!(/\{[^{}]*\}/, '@')
    code.delete('{}')
  end

  # Every non-static function declared (text;) or defined (text{...}); variadic ones are left out.
  def self.functions(text)
    top_level(text).scan(/([^;@]+)([;@])/).map do |chunk, ending|
      m = chunk.strip.match(/\A([\w\s*]+?)\s*\b([A-Za-z_]\w*)\s*\(([^()]*)\)\z/)
      next unless m
      words = m[1].split
      next if (words & %w[static typedef return]).any? || TYPE_WORDS.include?(m[2])
      params = parameters(m[3])
      next unless params
      Function.new((words - %w[extern inline]).join(' ').gsub(/\s*\*/, ' *').strip, m[2], params, ending == '@')
    end.compact
  end

  # "int a, char *b[]" -> [["int", "a"], ["char * *", "b"]]; unnamed ones get p0, p1...; nil if variadic.
  def self.parameters(list)
    list = list.strip
    return [] if list.empty? || list == 'void'
    list.split(',').each_with_index.map do |param, i|
      param = param.strip
      return nil if param == '...'
      pointer = param.sub!(/\s*\[[^\]]*\]\z/, '') ? ' *' : ''
      m = param.match(/\A(.*[\s*])([A-Za-z_]\w*)\z/)
      type, name = m && !TYPE_WORDS.include?(m[2]) ? [m[1], m[2]] : [param, "p#{i}"]
      [(type.gsub(/\s*\*/, ' *').strip + pointer), name]
    end
  end

  # [file, {"key" => "value" or true}] from ARGV: the first word is the file.
  def self.command_line(argv)
    options = {}
    argv.drop(1).each do |arg|
      key, value = arg.match(/\A--([^=]+)(?:=(.*))?\z/m)&.captures
      options[key] = value.nil? ? true : value if key
    end
    [argv[0], options]
  end

  def self.write(path, lines)
    File.write(path, lines.join("\n") + "\n")
  end
end
