/*
 * Parses a line-based text format into lists of key/value pairs. Load reads the file line by line.
 * SplitLine turns each line into parts and drops '#' comments; parts are bare words, quoted
 * strings with C-style escapes, key=value parts, and lone '{' or '}' markers. GetKeyValues turns
 * each part into a pair, and a part without '=' gets a generated key made from
 * AnonymousValuePrefix and a counter. Load then uses stacks so that a line ending in '{' opens a
 * block whose leading pairs are prefixed to every line inside it, and a lone '}' closes it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using System.Text;
using System.Text.RegularExpressions;

using WelreTra.UI.Windows.Controls;

namespace WelreTra.Lib.Data.Files
{
    public class KeyLog_v2_0
    {
        /// <summary>
        /// Prefix of generated keys for parts without '='. GetKeyValues refuses written keys that
        /// match the prefix followed only by digits, so a generated key such as Anony0 cannot clash
        /// with a written one.
        /// </summary>
        public static readonly string AnonymousValuePrefix = "Anony";

        /// <summary>
        /// Result of the last Load: one list per data line, holding the header pairs of all
        /// enclosing blocks, outermost first, then that line's own pairs. It is null until Load
        /// runs, and each Load replaces it.
        /// </summary>
        List<List<KeyValuePair<string, string>>> processedLines;
        public List<List<KeyValuePair<string, string>>> ProcessedLines { get => processedLines; }
        /// <summary>
        /// Used only for progress. It reads the whole file and counts '\n' plus one, so the text
        /// "a\nb\n" gives 3 while ReadLine yields 2 lines; Load clamps the progress it derives from
        /// this.
        /// </summary>
        int GetLinesCount(string path) =>
            File.ReadAllText(path).Where(val => val == '\n').Count() + 1;

        /// <summary>
        /// Works in two passes: first every line is split into parts and kept, then the parts
        /// become pairs and block nesting is resolved. beginValue and endValue bound the progress
        /// values sent to proProgressWindow and matter only when a window is given. Syntax errors
        /// surface as FormatException.
        /// </summary>
        public void Load(string path, ProProgressWindow proProgressWindow = null, int beginValue = -1, int endValue = -1)
        {
            processedLines = new List<List<KeyValuePair<string, string>>>();

            // Header pairs of all open blocks, joined outermost first. blockHeaderPairCounts
            // records how many of them each block added, so '}' can remove exactly those.
            var _visibleItems = new List<KeyValuePair<string, string>>();
            var blockHeaderPairCounts = new Stack<int>();
            // For each open block, how many generated-key numbers its header used, so closing the
            // block can rewind the counter.
            var anonymousValueCounterStack = new Stack<int>();

            int estimatedValue_LinesCount = GetLinesCount(path);

            // Only lines that yield parts are stored, so blank and comment lines are skipped. The
            // "Active Line" numbers in later errors are zero-based indexes into this list, not
            // file line numbers.
            var rawLines = new List<string[]>();
            using FileStream filestream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.None);
            StreamReader streamReader = new StreamReader(filestream);
            int lineCount = 0;

            // Midpoint of the progress range: reading moves progress from beginValue to here, and
            // processing moves it from here to endValue. For 0 and 100 this is 50.
            int preBeginValue = beginValue + (endValue - beginValue) / 2;

            proProgressWindow?.Invoke((Action)(() =>
            {
                proProgressWindow.SetProgress(beginValue, "Ready to read lines.");
            }));

            while (!streamReader.EndOfStream)
            {
                var line = streamReader.ReadLine();

                // lineCount is incremented before the call, so SplitLine's messages carry
                // one-based file line numbers. A null result means a blank or comment-only line
                // and is not stored.
                var parts = SplitLine(line, ++lineCount);
                if (parts != null)
                    rawLines.Add(parts);

                proProgressWindow?.Invoke((Action)(() =>
                {
                    // Share of the first half by lines read: with 0..100 and an estimate of 60
                    // lines, 30 lines read gives 0 + 50 * 0.5 = 25. The next line keeps the value
                    // at or below the midpoint when the estimate is too low.
                    float preProgress = beginValue + (preBeginValue - beginValue) * ((float)lineCount / (float)estimatedValue_LinesCount);
                    preProgress = preProgress < preBeginValue ? preProgress : preBeginValue;
                    proProgressWindow.SetProgress(preProgress, $"Reading project lines: {lineCount}/{estimatedValue_LinesCount}.");
                }));
            }

            // Base number for generated keys at the current nesting level. It changes only when a
            // block opens or closes, so every ordinary line restarts its numbering from here and
            // its out count is discarded.
            int anonymousValueCount = 0;
            for (int partsCount = 0; partsCount < rawLines.Count; ++partsCount)
            {
                var line = GetKeyValues(rawLines[partsCount], partsCount, out int aValueCount, anonymousValueCount);
                var lastKV = line[line.Count - 1];
                // The '{' part is always last on a block line, because SplitLine allows only
                // whitespace or a comment after it.
                if (lastKV.Value == "{" && Regex.Match(lastKV.Key, "^" + Regex.Escape(AnonymousValuePrefix)).Success)
                {
                    var visibleItems = line.Take(line.Count - 1);
                    // A '{' with nothing before it, such as a line holding only '{', has no header
                    // pairs to carry into the block.
                    if (visibleItems.Count() == 0)
                        throw new FormatException($"Active Line {partsCount}: Missing block header.");

                    foreach (var kv in visibleItems)
                        _visibleItems.Add(kv);
                    blockHeaderPairCounts.Push(visibleItems.Count());
                    // Counts the numbers used by the header, not counting the '{' itself. Example
                    // from base 0: the header Title "Song" { gives Anony0=Title, Anony1=Song,
                    // Anony2={ and aValueCount 3, so 2 is pushed and the base becomes 2. An inner
                    // line x then gets Anony2=x, which does not clash with the header keys it is
                    // joined with.
                    anonymousValueCounterStack.Push(aValueCount - anonymousValueCount - 1);

                    // Minus one reuses the number the '{' pair took, since that pair is not kept.
                    anonymousValueCount = aValueCount - 1;
                }
                else if (lastKV.Value == "}" && Regex.Match(lastKV.Key, "^" + Regex.Escape(AnonymousValuePrefix)).Success)
                {
                    // A closing pair must be the only part on its line.
                    if (line.Count != 1)
                        throw new FormatException($"Active Line {partsCount}: Unknown error, but do you meaing the part '}}' to be a beginning of a block?");
                    // Drops the header pairs this block added and rewinds the base counter by what
                    // its header used. With no open block, Stack.Pop throws
                    // InvalidOperationException; blocks still open at end of file raise no error.
                    int headerPairCount = blockHeaderPairCounts.Pop();
                    _visibleItems.RemoveRange(_visibleItems.Count - headerPairCount, headerPairCount);
                    anonymousValueCount -= anonymousValueCounterStack.Pop();
                }
                else
                    if (line != null)
                    ProcessedLines.Add(_visibleItems.Concat(line).ToList());

                proProgressWindow?.Invoke((Action)(() =>
                {
                    // partsCount is zero-based, so this stays below endValue; the final call sets
                    // endValue itself.
                    float preProgress = preBeginValue + (endValue - preBeginValue) * ((float)partsCount / (float)rawLines.Count);
                    preProgress = preProgress < endValue ? preProgress : endValue;
                    proProgressWindow.SetProgress(preProgress, $"Processing lines: {partsCount}/{rawLines.Count}.");
                }));
            }

            proProgressWindow?.Invoke((Action)(() =>
            {
                proProgressWindow.SetProgress(endValue, $"Load project finished.");
            }));

            filestream.Close();
        }

        /// <summary>
        /// A part is split at its first '=': the text before it is the key, and the rest is the
        /// value, which may be empty or contain more '='. A part with no '=' gets
        /// AnonymousValuePrefix plus a number counting up from startingAnonymousValueCount. The out
        /// value is the next unused number. Returns null when there are no parts.
        /// </summary>
        List<KeyValuePair<string, string>> GetKeyValues(string[] lineParts, int lineIndex, out int anonymousValueCount, int startingAnonymousValueCount)
        {
            anonymousValueCount = startingAnonymousValueCount;
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();

            for (int partsCount = 0; partsCount < lineParts.Length; ++partsCount)
            {
                int kvCount = 0;
                while (kvCount < lineParts[partsCount].Length && lineParts[partsCount][kvCount] != '=')
                    ++kvCount;
                // kvCount 0 means the part starts with '=', so there is no key before it.
                if (kvCount == 0)
                    throw new FormatException($"Active Line {lineIndex}, Part {partsCount}, {kvCount}: Missing value.");
                if (kvCount < lineParts[partsCount].Length)
                {
                    string key = lineParts[partsCount].Substring(0, kvCount);
                    // Refuses written keys shaped like generated ones, such as Anony3. Anony alone
                    // also matches because the digits are optional, while Anonymous does not.
                    if (Regex.Match(key, $"^{AnonymousValuePrefix}[0-9]*$").Success)
                        throw new FormatException($"Active Line {lineIndex}, Part {partsCount}: Key name can't conform to \"^{AnonymousValuePrefix}[0-9]*$\" regular expression.");
                    result.Add(new KeyValuePair<string, string>(key, lineParts[partsCount].Substring(kvCount + 1, lineParts[partsCount].Length - kvCount - 1)));
                }
                else
                    result.Add(new KeyValuePair<string, string>($"{AnonymousValuePrefix}{anonymousValueCount++}", lineParts[partsCount]));
            }

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Whitespace separates parts, but '=' glues a key to its value even across spaces, so "key
        /// = value" and "key=value" both give "key=value". A quoted string becomes one part with
        /// its escapes resolved and may follow '=' directly. A trailing '{' and a lone '}' become
        /// parts of their own. lineIndex appears only in error messages. Returns null for blank,
        /// whitespace-only or comment-only lines.
        /// </summary>
        static string[] SplitLine(string line, int lineIndex)
        {
            /*
            #    Start of the comment section(it will discard white - spaces).
            "    String parsing.Start of keyword collection.
            {    Beginning of a collection of multiple words.
            }    End of a collection of multiple words.
            =    Values that represent key.
            (w)  White-space characters.
            */
            bool IsNumber(char ch) => ('0' <= ch && ch <= '9');
            bool IsHexNumber(char ch) => ('0' <= ch && ch <= '9') || ('A' <= ch && ch <= 'F') || ('a' <= ch && ch <= 'f');
            bool IsWhiteSpace(char ch) => ch == ' ' || ch == '\t';

            var partBuilder = new StringBuilder("", line.Length);
            List<string> result = new List<string>();

            // Skips empty text, so repeated calls are harmless and an empty quoted string on its
            // own adds no part.
            void FinishPart()
            {
                if (partBuilder.Length > 0)
                {
                    result.Add(partBuilder.ToString());
                    partBuilder.Clear();
                }
            }

            // Only column 0 is checked here; a comment after leading spaces is caught by the
            // whitespace branch.
            if (line.Length <= 0 || line[0] == '#')
                goto Exit;
            for (int chCount = 0; chCount < line.Length; ++chCount)
            {
                if (IsWhiteSpace(line[chCount]))
                {
                    // Skips the whole whitespace run, leaving chCount on its last character so the
                    // character after the run can be inspected.
                    while (true)
                    {
                        // A run that reaches the end of the line finishes the last part, but a
                        // pending "key=" with no value is an error.
                        if (chCount + 1 >= line.Length)
                        {
                            if (partBuilder.Length > 0 && partBuilder[partBuilder.Length - 1] == '=')
                                throw new FormatException($"Line {lineIndex}, {line.Length}: Missing value.");
                            FinishPart();
                            goto NextChar;
                        }
                        if (!IsWhiteSpace(line[chCount + 1]))
                            break;
                        chCount++;
                    }
                    // Whitespace followed by '#' ends the line, unless a "key=" still waits for its
                    // value; setting the index past the end stops the loop.
                    if (line[chCount + 1] == '#' && (partBuilder.Length == 0 || partBuilder[partBuilder.Length - 1] != '='))
                        chCount = line.Length + 1;
                    else
                    if (line[chCount + 1] == '=')
                    {
                        // Whitespace before '=' does not split the part: the '=' is appended to
                        // the key in the builder, and any spaces after it are skipped so the value
                        // joins the same part. An empty builder means there was no key.
                        chCount++;
                        partBuilder.Append("=");
                        if (partBuilder[0] == '=')
                            throw new FormatException($"Line {lineIndex}, {chCount}: Missing key.");
                        if (chCount + 1 >= line.Length)
                            throw new FormatException($"Line {lineIndex}, {line.Length}: Missing value.");
                        if (IsWhiteSpace(line[chCount + 1]))
                        {
                            chCount++;
                            while (true)
                            {
                                if (chCount + 1 >= line.Length)
                                    throw new FormatException($"Line {lineIndex}, {line.Length}: Missing value.");
                                if (!IsWhiteSpace(line[chCount + 1]))
                                    break;
                                chCount++;
                            }
                            if (line[chCount + 1] == '#')
                                throw new FormatException($"Line {lineIndex}, {chCount + 1}: Missing value.");
                        }
                    }
                    else
                    if (partBuilder.Length > 0 && partBuilder[partBuilder.Length - 1] == '=')
                    {
                        // After "key=" and spaces, a comment where the value should be is refused;
                        // any other character continues the same part.
                        if (line[chCount + 1] == '#')
                            throw new FormatException($"Line {lineIndex}, {chCount + 1}: Missing value.");
                    }
                    else
                        FinishPart();
                }
                else if (line[chCount] == '"')
                {
                    // An opening quote may follow only the line start, '=' or whitespace. So a"b"
                    // is refused, while name="b" gives the part name=b.
                    if (chCount - 1 >= 0 && line[chCount - 1] != '=' && !IsWhiteSpace(line[chCount - 1]))
                        throw new FormatException($"Line {lineIndex}, {chCount}: Incorrect string, The string should be preceded by a space or equal sign.");
                    chCount++;
                    for (; chCount < line.Length; ++chCount)
                    {
                        if (line[chCount] == '\\')
                        {
                            try
                            {
                                // Reading past the end of the line, through line[++chCount] or a
                                // short Substring, is turned into the half-baked escape error by
                                // the catch blocks below.
                                switch (line[++chCount])
                                {
                                    case 'a':
                                        partBuilder.Append('\a');
                                        break;
                                    case 'b':
                                        partBuilder.Append('\b');
                                        break;
                                    case 'f':
                                        partBuilder.Append('\f');
                                        break;
                                    case 'n':
                                        partBuilder.Append('\n');
                                        break;
                                    case 'r':
                                        partBuilder.Append('\r');
                                        break;
                                    case 't':
                                        partBuilder.Append('\t');
                                        break;
                                    case 'v':
                                        partBuilder.Append('\v');
                                        break;
                                    case '\\':
                                        partBuilder.Append('\\');
                                        break;
                                    case '\'':
                                        partBuilder.Append('\'');
                                        break;
                                    case '"':
                                        partBuilder.Append('\"');
                                        break;
                                    case '?':
                                        partBuilder.Append('?');
                                        break;
                                    case 'U':
                                    case 'u':
                                        {
                                            if (chCount + 4 > line.Length)
                                                throw new FormatException($"Line {lineIndex}, {chCount - 1}: Unicode format is not correct, it must have 4 hexadecimal numbers.");
                                            var value = line.Substring(chCount + 1, 4);
                                            foreach (var val in value)
                                            {
                                                if (!IsHexNumber(val))
                                                    throw new FormatException($"Line {lineIndex}, {chCount - 1}: Unicode format is not correct, it must have 4 hexadecimal numbers.");
                                            }
                                            partBuilder.Append((char)Convert.ToInt32(value, 16));
                                            chCount += 4;
                                            break;
                                        }
                                    case 'x':
                                        {
                                            // \x takes exactly two hex digits; for example, \x41
                                            // gives 'A'.
                                            if (chCount + 2 > line.Length)
                                                throw new FormatException($"Line {lineIndex}, {chCount - 1}: Hexadecimal escape character format is not correct, it must have 2 hexadecimal numbers.");
                                            var value = line.Substring(chCount + 1, 2);
                                            foreach (var val in value)
                                            {
                                                if (!IsHexNumber(val))
                                                    throw new FormatException($"Line {lineIndex}, {chCount - 1}: Hexadecimal escape character format is not correct, it must have 2 hexadecimal numbers.");
                                            }
                                            partBuilder.Append((char)Convert.ToInt32(value, 16));
                                            chCount += 2;
                                            break;
                                        }
                                    default:
                                        // \0 not followed by a digit gives NUL. Any other digit
                                        // starts a three-digit octal escape, such as \101 giving
                                        // 65 ('A'), with 255 (\377) as the limit.
                                        if (line[chCount] == '0' && !IsNumber(line[chCount + 1]))
                                        {
                                            partBuilder.Append('\0');
                                        }
                                        else if (IsNumber(line[chCount]))
                                        {
                                            var value = line.Substring(chCount, 3);
                                            foreach (var val in value)
                                            {
                                                if ("89".Contains(val))
                                                    throw new FormatException($"Line {lineIndex}, {chCount - 1}: Octal escape character format is not correct, it can't have 8 or 9.");
                                                else if (!IsNumber(val))
                                                    throw new FormatException($"Line {lineIndex}, {chCount - 1}: Octal escape character format is not correct, it must have 3 numbers.");
                                            }
                                            int octalValue = Convert.ToInt32(line.Substring(chCount, 3), 8);
                                            if (octalValue > 255)
                                                throw new FormatException($"Line {lineIndex}, {chCount - 1}: The octal number is too big, it must equals or less than 0xFF");
                                            partBuilder.Append((char)octalValue);
                                            // Plus two, not three, because chCount already sits on
                                            // the first digit.
                                            chCount += 2;
                                        }
                                        else
                                            throw new FormatException($"Line {lineIndex}, {chCount - 1}: Unknown escape character.");
                                        break;
                                }
                            }
                            catch (ArgumentOutOfRangeException)
                            {
                                throw new FormatException($"Line {lineIndex}, {line.Length}: Half-baked escape character.");
                            }
                            catch (IndexOutOfRangeException)
                            {
                                throw new FormatException($"Line {lineIndex}, {line.Length}: Half-baked escape character.");
                            }
                            // Skips the plain append below; the loop increment then moves past the
                            // escape.
                            continue;
                        }
                        else
                        if (line[chCount] == '"')
                        {
                            // The closing quote emits the collected text as one part, including
                            // any "key=" gathered before the string.
                            FinishPart();
                            break;
                        }
                        partBuilder.Append(line[chCount]);
                    }
                    // Reaching the end of the line means no closing quote was found. After the
                    // quote, only whitespace or the end of the line may follow.
                    if (chCount >= line.Length)
                        throw new FormatException($"Line {lineIndex}, {line.Length}: Missing second double quotes.");
                    if (chCount + 1 < line.Length && !IsWhiteSpace(line[chCount + 1]))
                        throw new FormatException($"Line {lineIndex}, {chCount}: Incorrect string, The string should be followed by a space.");
                }
                else if ("~!@$%&*()-+={}[]|\\:;'<>?/".Contains(line[chCount]))
                {
                    // Only '=', '{' and '}' from this set are accepted outside a string, and the
                    // other listed characters are refused. Unlisted characters such as '.', '_' or
                    // a '#' inside a word are kept as ordinary text.
                    if (line[chCount] == '=')
                    {
                        // A bare '=' joins the text collected so far as its key. If nothing was
                        // collected, the part would start with '=', so it is refused.
                        partBuilder.Append("=");
                        if (partBuilder[0] == '=')
                            throw new FormatException($"Line {lineIndex}, {chCount}: Missing key.");
                    }
                    else if (line[chCount] == '{')
                    {
                        // '{' must be the last thing on the line apart from whitespace and a
                        // comment. Pending text is emitted first, so '{' stands as a separate
                        // part.
                        if (chCount + 1 < line.Length && !IsWhiteSpace(line[chCount + 1]))
                            throw new FormatException($"Line {lineIndex}, {chCount}: Incorrect beginning of the block, it must be eng by '{{'.");
                        for (int ch = chCount + 2; ch < line.Length && line[ch] != '#'; ch++)
                        {
                            if (!IsWhiteSpace(line[ch]))
                                throw new FormatException($"Line {lineIndex}, {chCount}: Incorrect beginning of the block, it must be eng by '{{'.");
                        }
                        FinishPart();
                        partBuilder.Append("{");
                        FinishPart();
                    }
                    else if (line[chCount] == '}')
                    {
                        // '}' is accepted only as the first part on its line, with nothing after
                        // it but whitespace or a comment; the break stops scanning there.
                        if (partBuilder.Length != 0 || result.Count > 0)
                            throw new FormatException($"Line {lineIndex}, {chCount}: Incorrect ending of the block, it must be only one character '}}' there.");
                        if (chCount + 1 < line.Length && !IsWhiteSpace(line[chCount + 1]))
                            throw new FormatException($"Line {lineIndex}, {chCount}: Incorrect ending of the block, it must be only one character '}}' there.");
                        for (int ch = chCount + 2; ch < line.Length && line[ch] != '#'; ch++)
                        {
                            if (!IsWhiteSpace(line[ch]))
                                throw new FormatException($"Line {lineIndex}, {chCount}: Incorrect ending of the block, it must be only one character '}}' there.");
                        }
                        partBuilder.Append("}");
                        FinishPart();
                        break;
                    }
                    else
                        throw new FormatException($"Line {lineIndex}, {chCount}: Unknown operational character '{line[chCount]}'.");
                }
                else partBuilder.Append(line[chCount]);

            // Jump target for a whitespace run that reached the end of the line.
            NextChar:;
            }

            // Emits any text still pending at the end of the line, such as a final bare word.
            if (partBuilder.Length > 0)
                FinishPart();

            Exit:
            return result.Count > 0 ? result.ToArray() : null;
        }
    }
}
