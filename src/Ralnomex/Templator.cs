/*
 * Expands %{...} placeholders in strings. Tokenize turns the text into a tree: a root GroupToken
 * holding LiteralTokens and VariableTokens, where a variable may contain nested variables.
 * GetValue walks that tree. A variable with one literal inside is looked up as a dotted path,
 * first in the local properties and then in the shared ones, and the value found is templated
 * again. A variable whose first part starts with "JS:" is evaluated as JavaScript with Jint after
 * its nested parts are expanded. Template is the entry point and returns text without %{
 * untouched.
 */
using System.Text.RegularExpressions;
using Jint;

namespace Ralnomex
{
    /// <summary>
    /// Fills in templates.
    /// Example of a template: %{%{host.Address} name1}
    /// </summary>
    public class Templator
    {
        internal abstract class Token {}

        internal class LiteralToken : Token
        {
            public String Text;
            public override String ToString()
            {
                return Text;
            }
        }

        internal class GroupToken : Token
        {
            public List<Token> Tokens = new List<Token>();

            public override String ToString()
            {
                // Concatenates the parts' ToString results with no separator.
                return String.Join(null, Tokens);
            }
        }

        internal class VariableToken : GroupToken
        {
            public override String ToString()
            {
                // Rebuilds the variable's source form around its contents.
                return "%{" + base.ToString() + "}";
            }
        }

        internal static Token? Tokenize(String text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return null;
            }

            // escape matches a leading backslash. startVariable takes %{ plus any whitespace after
            // it, and endVariable takes whitespace plus }, so "%{ host }" yields the name host.
            Regex escape = new Regex("^\\\\");
            Regex startVariable = new Regex(@"^\%{\s*");
            Regex endVariable = new Regex(@"^\s*}");

            Stack<GroupToken> tokenStack = new Stack<GroupToken>();
            String currentLiteral = "";
            GroupToken currentToken = new GroupToken();
            String remainingString = text;
            while (remainingString.Length > 0)
            {
                if (escape.IsMatch(remainingString))
                {
                    // A backslash before { or } keeps only the brace as literal text. Before any
                    // other character both are kept, so a backslash followed by n stays as two
                    // characters.
                    var escaped = skipEscape();
                    if (escaped != "}" && escaped != "{")
                        currentLiteral += "\\";
                    currentLiteral += escaped;
                    continue;
                }
                if (startVariable.IsMatch(remainingString))
                {
                    skipRegex(startVariable);
                    dump();
                    var newToken = new VariableToken();
                    currentToken.Tokens.Add(newToken);
                    tokenStack.Push(currentToken);
                    currentToken = newToken;
                    continue;
                }
                if (endVariable.IsMatch(remainingString))
                {
                    // A } outside any variable falls through and is kept as ordinary text.
                    if (tokenStack.Count > 0)
                    {
                        skipRegex(endVariable);
                        dump();
                        currentToken = tokenStack.Pop();
                        continue;
                    }
                }
                if (remainingString.Length > 0)
                {
                    currentLiteral += remainingString[0];
                    skip();
                }
            }
            // Returns the root group; a variable left unclosed ends with the text.
            dump();
            return tokenStack.Count > 0 ? tokenStack.Last() : currentToken;

            void skip(Int32 length = 1)
            {
                if (remainingString.Length > 0)
                {
                    remainingString = remainingString.Substring(length);
                }
            }

            void skipRegex(Regex regex)
            {
                var length = regex.Match(remainingString).Length;
                if (length > 0)
                {
                    remainingString = remainingString.Substring(length);
                }
            }

            void dump()
            {
                if (currentLiteral.Length == 0)
                {
                    return;
                }
                currentToken.Tokens.Add(new LiteralToken() { Text = currentLiteral });
                currentLiteral = "";
            }

            String skipEscape()
            {
                skipRegex(escape);
                // A lone trailing backslash yields an empty string, so the backslash itself is
                // kept as literal text.
                var escaped = remainingString.Length > 0 ? new String(remainingString[0], 1) : "";
                skip();
                return escaped;
            }
        }

        private Dictionary<String, Object>? _properties;
        
        private Engine _engine;
        internal Templator(Dictionary<String, Object>? properties = null)
        {
            _properties = properties;
            _engine = new Engine(options => {
                // Jint runs with the ru-RU culture and the local time zone.
                options.Culture = new System.Globalization.CultureInfo("ru-RU");
                options.LocalTimeZone(TimeZoneInfo.Local);
            });
        }

        internal void AddProperties(Dictionary<String, Object>? properties)
        {
            if (properties == null)
            {
                return;
            }

            if (_properties == null)
            {
                _properties = properties;
            }
            else
            {
                // The first dictionary given becomes the store itself, not a copy, and later ones
                // are merged into it through AddRange.
                _properties.AddRange(properties!);
            }
        }

        /// <summary>
        /// Walks a dotted path by reflection, consuming paths as it goes. Each step looks for a
        /// public property, then a public field, of that name. A segment that matches neither, or a
        /// primitive or null value, stops the walk, and the current value's ToString is returned.
        /// So host with [Address] gives host.Address as text, host with [Foo] gives host as text,
        /// and null gives "".
        /// </summary>
        private String GetValue(Object obj, List<String> paths)
        {
            // try find variable
            if (paths.Count > 0 && obj != null)
            {
                var varName = paths.First();
                paths.RemoveAt(0);
                var type = obj.GetType();
                if (type.IsClass || (type.IsValueType && !type.IsPrimitive))
                {
                    // try find property
                    var prop = type.GetProperty(varName);
                    if (prop != null)
                    {
                        var value = prop.GetValue(obj);
                        return GetValue(value!, paths);
                    }
                    else
                    {
                        var field = type.GetField(varName);
                        if (field != null)
                        {
                            var value = field.GetValue(obj);
                            return GetValue(value!, paths);
                        }
                    }
                }
            }

            return (obj != null ? obj.ToString() : null) ?? "";
        }

        private String GetValue(Token? token, Dictionary<String, Object>? localProperties, Boolean replaceOnlyFound)
        {
            switch (token)
            {
                case LiteralToken literalToken:
                    return literalToken.Text;
                case VariableToken variableToken:
                    var varTokens = variableToken.Tokens;
                    //  skip free text
                    if (varTokens.Count == 0)
                    {
                        return "";
                    }

                    // Get text from text default properties or data source
                    if (varTokens.Count == 1)
                    {
                        if (varTokens[0] is LiteralToken nameToken)
                        {
                            // varName is the text before the first dot, and the remaining segments
                            // form the path.
                            var paths = nameToken.Text.Split('.').ToList();
                            if (paths.Count == 0)
                            {
                                return "";
                            }

                            var varName = paths.First();
                            paths.RemoveAt(0);

                            if (localProperties != null && localProperties.TryGetValue(varName, out var varValue))
                            {
                                // The value's text is templated again, so a property can itself
                                // hold placeholders. Local properties shadow shared ones of the
                                // same name.
                                return Template(GetValue(varValue, paths), localProperties, replaceOnlyFound);
                            }
                            
                            if (_properties != null && _properties.TryGetValue(varName, out varValue))
                            {
                                return Template(GetValue(varValue, paths), localProperties, replaceOnlyFound);
                            }
                            else
                            {
                                if (replaceOnlyFound)
                                {
                                    // With replaceOnlyFound an unknown variable is kept whole.
                                    return "%{" + nameToken.Text + "}";
                                }
                            }
                        }
                        // Without replaceOnlyFound, an unknown name yields empty text, and so does
                        // a variable whose only part is a nested variable.
                        return "";
                    }
                    else
                    //  Get text from script
                    {
                        // Only variables with more than one part reach here, so script code must
                        // contain at least one nested variable. %{JS: 1+1} on its own is looked up
                        // as a property name instead.
                        if (varTokens[0] is LiteralToken scriptPrefix)
                        {
                            var header = scriptPrefix.Text;
                            if (!header.StartsWith("JS:"))
                            {
                                return "";
                            }

                            // The prefix is removed from the token's own list, so the tree is
                            // changed. The remaining parts are expanded and appended to the code
                            // after "JS:": %{JS: 1 + %{n}} with n = 2 evaluates "1 +2" and gives
                            // 3.
                            varTokens.RemoveAt(0);

                            var result = header;
                            String expression = result.Substring(3, result.Length - 3).Trim() + String.Join(null, varTokens.Select(t => GetValue(t, localProperties, replaceOnlyFound)));
                            try
                            {
                                // ToObject converts the JavaScript result to a .NET value, which
                                // ToString turns into text.
                                result = _engine.Evaluate(expression).ToObject().ToString();
                            }
                            catch(Exception ex) 
                            {
                                // Script errors are rethrown with the expanded expression in the
                                // message.
                                throw new Exception($"Error: {ex.Message} in script:\n{expression}");
                            }

                            return result;
                        }
                        return "";
                    }
                case GroupToken groupToken:
                    // The root group joins the expansion of each of its parts.
                    return String.Join(null, groupToken.Tokens.Select(t => GetValue(t, localProperties, replaceOnlyFound)));
            }
            return "";
        }

        public String? Template(String? template, Dictionary<String, Object>? localProperties = null, Boolean replaceOnlyFound = false)
        {
            if (String.IsNullOrEmpty(template))
            {
                // Null or empty input returns null, not an empty string.
                return null;
            }

            if (!template.Contains("%{"))
            { 
                return template;
            }

            var node = Tokenize(template);
            return GetValue(node, localProperties, replaceOnlyFound);
        }
    }
}
