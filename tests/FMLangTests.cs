/*
 * Tests FMLang, which reads CommonString*.resx files from a folder and answers key lookups per
 * culture. Small resx files written by Resx check the lookup order, the override from the
 * _overload file and current-culture handling. They also check key differences between cultures
 * and the writing of files for untranslated keys. The order is the requested culture, then en-us,
 * then a "Not found key" text. A last test loads the shipped localization folder, and each test
 * uses its own new folder for the generated files.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace NORTALIN.Tests
{
    public class FMLangTests
    {
        /// <summary>Папка с небольшими CommonString*.resx: ru-ru (A, B), en-us (A, B, C), de-de (C) и перезапись ru-ru (B).</summary>
        static FMLang NewLang(string name, out string dir)
        {
            dir = TestDb.NewDatabase(name);
            Resx(dir, "CommonString.resx", "A", "А-ру", "B", "Б-ру");
            Resx(dir, "CommonString.en-us.resx", "A", "A-en", "B", "B-en", "C", "C-en");
            Resx(dir, "CommonString.de-de.resx", "C", "C-de");
            Resx(dir, "CommonString_overload.resx", "B", "Б-свой");
            return new FMLang(new FMWork("tests", dir), dir, "CommonString");
        }

        /// <summary>
        /// kv holds key, value pairs, so its length must be even; an odd length makes kv[i + 1]
        /// throw. Each value is written as element text with whitespace kept.
        /// </summary>
        static void Resx(string dir, string file, params string[] kv)
        {
            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<root>\n" +
                "<resheader name=\"resmimetype\"><value>text/microsoft-resx</value></resheader>\n" +
                "<resheader name=\"reader\"><value>System.Resources.ResXResourceReader, System.Windows.Forms</value></resheader>\n" +
                "<resheader name=\"writer\"><value>System.Resources.ResXResourceWriter, System.Windows.Forms</value></resheader>\n");
            for (int i = 0; i < kv.Length; i += 2)
                sb.Append("<data name=\"" + kv[i] + "\" xml:space=\"preserve\"><value>" + kv[i + 1] + "</value></data>\n");
            File.WriteAllText(Path.Combine(dir, file), sb + "</root>\n");
        }

        [Fact] // Задача 1: translate(key, culture) — текст культуры, иначе en-us, иначе "Not found key"; файл _overload перекрывает
        public void Translate_CultureThenEnUsThenNotFound_OverloadWins()
        {
            FMLang lang = NewLang("nt_lang_translate", out _);
            // Culture names match regardless of case, so "ru-RU" finds the ru-ru text. The file
            // without a culture suffix counts as ru-ru.
            Assert.Equal("А-ру", lang.translate("A", "ru-RU"));
            // C is missing in ru-ru, so the en-us text is returned.
            Assert.Equal("C-en", lang.translate("C", "ru-ru"));
            Assert.Equal("Not found key 'Z'", lang.translate("Z", "ru-ru"));
            // The _overload file replaces B only for ru-ru; en-us keeps its own B.
            Assert.Equal("Б-свой", lang.translate("B", "ru-ru"));
            Assert.Equal("B-en", lang.translate("B", "en-us"));
        }

        [Fact] // Задача 2: translate(key) переводит на CurrentCulture; setCulture меняет её только на загруженную культуру
        public void TranslateKey_UsesCurrentCulture_SetCulture()
        {
            FMLang lang = NewLang("nt_lang_current", out _);
            // Before any setCulture call, the current culture is en-us.
            Assert.Equal("en-us", lang.CurrentCulture);
            Assert.Equal("A-en", lang.translate("A"));
            // The name is stored lower-cased. An unloaded culture such as fr-fr leaves the current
            // culture unchanged.
            lang.setCulture("RU-ru");
            Assert.Equal("ru-ru", lang.CurrentCulture);
            Assert.Equal("А-ру", lang.translate("A"));
            lang.setCulture("fr-fr");
            Assert.Equal("ru-ru", lang.CurrentCulture);
        }

        [Fact] // Задача 3: getCultures, ContainsKey, getDifferenceKeys и CreateFileNoTranslate пишет <dir>/CommonString.<culture>.txt
        public void Cultures_ContainsKey_DifferenceKeys_CreateFileNoTranslate()
        {
            string dir;
            FMLang lang = NewLang("nt_lang_diff", out dir);
            Assert.Equal(new[] { "de-de", "en-us", "ru-ru" }, lang.getCultures().OrderBy(c => c));
            Assert.True(lang.ContainsKey("C", "en-us"));
            Assert.False(lang.ContainsKey("C", "ru-ru"));
            Assert.True(lang.ContainsKey("C"));

            // For each culture the result lists the keys that other cultures have and it lacks:
            // ru-ru misses C, de-de misses A and B, and en-us has all three.
            var diff = lang.getDifferenceKeys();
            Assert.Equal(new[] { "C" }, diff["ru-ru"]);
            Assert.Empty(diff["en-us"]);
            Assert.Equal(new[] { "A", "B" }, diff["de-de"].OrderBy(k => k));

            // With one argument, the missing keys are written as key=value lines using the ru-ru
            // texts, including the overloaded Б-свой.
            Assert.Equal("Ok", lang.CreateFileNoTranslate("de-de"));
            Assert.Equal(new[] { "A=А-ру", "B=Б-свой" }, File.ReadAllLines(Path.Combine(dir, "CommonString.de-de.txt")).OrderBy(l => l));
            // The second argument picks the source culture, so the C missing from ru-ru is written
            // with the de-de text. The file name is lower-cased.
            Assert.Equal("Ok", lang.CreateFileNoTranslate("RU-RU", "de-de"));
            Assert.Equal(new[] { "C=C-de" }, File.ReadAllLines(Path.Combine(dir, "CommonString.ru-ru.txt")));
        }

        [Fact] // Поставляемые файлы 002_FMLang/Localization загружаются: ru-ru и en-us с одинаковым набором ключей
        public void ShippedFiles_LoadInBothLanguages()
        {
            // Walks up from the test assembly folder to the first directory that contains
            // 002_FMLang. Reaching the root without finding one leaves root null and throws on the
            // next check.
            DirectoryInfo root = new FileInfo(typeof(FMLangTests).Assembly.Location).Directory;
            while (!Directory.Exists(Path.Combine(root.FullName, "002_FMLang")))
                root = root.Parent;
            FMLang lang = new FMLang(new FMWork("tests", TestDb.NewDatabase("nt_lang_shipped")), Path.Combine(root.FullName, "002_FMLang", "Localization"), "CommonString");

            Assert.Equal(new[] { "en-us", "ru-ru" }, lang.getCultures().OrderBy(c => c));
            Assert.Equal("Нет данных", lang.translate("NoData", "ru-ru"));
            Assert.Equal("No data", lang.translate("NoData", "en-us"));
            Assert.Equal("Недостаточно прав", lang.translate("PermissionsNotEnough", "ru-ru"));
            Assert.Equal("Insufficient permissions", lang.translate("PermissionsNotEnough", "en-us"));
            // Empty difference lists mean both shipped cultures have the same key set.
            Assert.All(lang.getDifferenceKeys().Values, keys => Assert.Empty(keys));
        }
    }
}
