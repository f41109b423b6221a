// Stand-in for Grasshopper (stubs/Grasshopper): splits a command line into words; double or single quotes group words
// (the other kind of quote is kept inside), and a backslash before a double quote keeps the quote.
using System.Collections.Generic;
using System.Text;

namespace Grasshopper.StandIn.Host
{
    public static class CommandLine
    {
        public static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            var quote = '\0';
            var inWord = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '\\' && quote != '\'' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    word.Append('"');
                    inWord = true;
                    i++;
                }
                else if ((c == '"' || c == '\'') && (quote == '\0' || quote == c))
                {
                    quote = quote == c ? '\0' : c;
                    inWord = true;
                }
                else if (char.IsWhiteSpace(c) && quote == '\0')
                {
                    if (inWord)
                    {
                        words.Add(word.ToString());
                        word.Clear();
                        inWord = false;
                    }
                }
                else
                {
                    word.Append(c);
                    inWord = true;
                }
            }

            if (inWord)
            {
                words.Add(word.ToString());
            }

            return words;
        }
    }
}
