/*
 * Extracts complete JSON objects from text that arrives in arbitrary chunks by counting braces
 * outside string literals. The partial object and the scanner state live in fields between Feed
 * calls. Text before an opening brace is dropped, and an object that fails to parse is discarded
 * without being returned.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SerialPortMonitor
{
    public class JsonStateMachine
    {
        /// <summary>
        /// Holds the object currently being collected; it persists across calls, so a chunk ending
        /// mid-object is completed by a later one.
        /// </summary>
        private StringBuilder _buffer = new StringBuilder();
        private int _bracketCount = 0;
        private bool _inString = false;
        private char _stringDelim = '\0';
        private bool _escaped = false;

        public List<JObject> Feed(string input)
        {
            var results = new List<JObject>();

            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                // Outside any object, every character except an opening brace is skipped,
                // including a stray closing brace, so leading noise cannot drive the count
                // negative.
                if (_bracketCount == 0 && c != '{')
                {
                    continue;
                }

                _buffer.Append(c);

                // Inside a string, braces do not count; a backslash makes the next character
                // literal, so an escaped quote does not end the string.
                if (_inString)
                {
                    if (_escaped)
                    {
                        _escaped = false;
                    }
                    else if (c == '\\')
                    {
                        _escaped = true;
                    }
                    else if (c == _stringDelim)
                    {
                        _inString = false;
                    }

                    continue;
                }
                else if (c == '"' || c == '\'')
                {
                    _inString = true;
                    _stringDelim = c;
                    continue;
                }

                switch (c)
                {
                    case '{':
                        _bracketCount++;
                        break;

                    case '}':
                        // Example: feeding x{"a":"}"} returns one object; x is skipped, the brace
                        // inside the string is ignored, and only the final brace brings the count
                        // to zero.
                        _bracketCount--;

                        if (_bracketCount == 0)
                        {
                            try
                            {
                                results.Add(JObject.Parse(_buffer.ToString()));
                                _buffer.Clear();
                            }
                            catch (JsonException)
                            {
                                // A malformed object is dropped, and scanning resumes at the next
                                // top-level opening brace.
                                _buffer.Clear();
                            }
                        }
                        break;
                }
            }

            return results;
        }
    }
}
