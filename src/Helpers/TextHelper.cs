using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Telrarex.Helpers
{
    /// <summary>
    /// Преобразования между строками пользователя и содержимым MText
    /// </summary>
    static class TextHelper
    {
        private static readonly string lineBreak = MText.LineBreak.ToUpper();

        // Разрывы строк в простом тексте (MText.Text) и в строках пользователя
        private static readonly string[] plainLineBreaks = new[] { "\r\n", "\n", "\r" };

        /// <summary>
        /// Экранирует управляющие символы MText (\, { и }) в тексте пользователя
        /// </summary>
        /// <param name="s">Текст пользователя</param>
        /// <returns>Текст для MText.Contents</returns>
        public static string EscapeString(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            // Backslashes are escaped first. Otherwise the backslashes added before braces would
            // be doubled again. Example: "{a}" becomes "\{a\}".
            return s.Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}");
        }

        /// <summary>
        /// Делит простой текст (MText.Text) на основную строку и вторичную (все остальные строки)
        /// </summary>
        /// <param name="plainText">Простой текст</param>
        /// <returns>Всегда два элемента: основная и вторичная строки</returns>
        public static string[] Parse2TextLines(string plainText)
        {
            // A count of 2 keeps all further breaks inside the second element. Example: "A\nB\nC"
            // gives ["A", "B\nC"]. Null gives ["", ""].
            string[] lines = (plainText ?? string.Empty).Split(plainLineBreaks, 2, StringSplitOptions.None);
            return new string[] { lines[0], lines.Length > 1 ? lines[1] : string.Empty };
        }

        /// <summary>
        /// Делит простой текст (MText.Text) на все его строки
        /// </summary>
        /// <param name="plainText">Простой текст</param>
        /// <returns>Строки текста; для пустого текста - ни одной</returns>
        public static string[] ParseAllTextLines(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return new string[0];
            }
            return plainText.Split(plainLineBreaks, StringSplitOptions.None);
        }

        /// <summary>
        /// Собирает содержимое MText (MText.Contents) из строк: каждая строка экранируется,
        /// строки соединяются разрывом MText. Завершающие строки null не пишутся.
        /// </summary>
        /// <param name="lines">Строки текста</param>
        /// <returns>Содержимое для MText.Contents</returns>
        public static string ComposeTextContents(string[] lines)
        {
            int count = lines.Length;
            // Only trailing nulls are dropped. A null in the middle becomes an empty line, because
            // EscapeString returns empty for it. Example: ["a", null, "b", null] gives "a", an
            // empty line, then "b".
            while (count > 0 && lines[count - 1] == null)
            {
                count--;
            }
            string[] parts = new string[count];
            for (int i = 0; i < count; i++)
            {
                // разрывы внутри строки тоже становятся разрывами MText
                parts[i] = string.Join(lineBreak, EscapeString(lines[i]).Split(plainLineBreaks, StringSplitOptions.None));
            }
            return string.Join(lineBreak, parts);
        }
    }
}
