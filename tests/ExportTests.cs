/*
 * Tests the export step that runs after the licence check. They call Program's non-public static
 * members through reflection and build the licence object and the server's answer themselves. Each
 * test then checks the files the program leaves in its Root folder by exact name prefix. The
 * constructor first clears earlier output so that each prefix matches exactly one file, and it
 * points the XDG folders at a temporary folder for that test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Xunit;

// Выгрузка за лицензионной проверкой: члены Program вызываются через отражение, лицензию и ответ сервера
// составляет тест (подписать их ключом сервера нельзя), файлы читаются из папки программы.
public class ExportTests : IDisposable
{
    private static readonly Type Program = Type.GetType("Program, wb-kiz-client", true);
    /// <summary>
    /// Root is read once from Program's private static field, and every output and token file is
    /// looked up there.
    /// </summary>
    private static readonly string Root = (string)Program.GetField("Root", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own unique folder.
    /// </summary>
    private readonly string data = Path.Combine(Path.GetTempPath(), "wbkiz-test-" + Guid.NewGuid().ToString("N"));

    public ExportTests()
    {
        // Ключ клиента и состояние программы — в своей временной папке, а не в профиле того, кто запускает тесты.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(data, "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(data, "config"));
        // Output relies on Single, so leftover files from an earlier run with the same prefix
        // would make it throw; the token files are removed too, because the theory writes them.
        foreach (string file in new[] { "1_*", "2_*", "3_*", "*_TOKEN.txt" }.SelectMany(pattern => Directory.GetFiles(Root, pattern)))
            File.Delete(file);
    }

    public void Dispose() { if (Directory.Exists(data)) Directory.Delete(data, true); }

    private static object Call(string method, params object[] args)
    {
        // Unwrapping TargetInvocationException lets the assertions compare the program's own
        // exception message rather than the reflection wrapper's.
        try { return Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    private static object License(string plan, string trialFromDate)
    {
        Type type = Program.GetNestedType("LicenseInfo", BindingFlags.NonPublic);
        // LicenseInfo is nested and non-public, so it is created through its non-public
        // constructor and its public fields are then filled one by one.
        object license = Activator.CreateInstance(type, true);
        type.GetField("Id").SetValue(license, "L-1");
        type.GetField("Plan").SetValue(license, plan);
        type.GetField("TrialFromDate").SetValue(license, trialFromDate);
        type.GetField("ExportUrl").SetValue(license, "https://wbkiz-license.example/api/wb-kiz-license/v1/export");
        return license;
    }

    private static void WriteResult(object license, string from, string to, string answer)
    {
        // Every apostrophe becomes a double quote, so the answers below can be written as
        // single-quoted JSON but cannot contain an apostrophe inside a value; the result is the
        // same dictionary shape a JSON answer would deserialize to.
        Call("WriteResult", license, DateTime.Parse(from), DateTime.Parse(to), new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer.Replace('\'', '"')));
    }

    /// <summary>
    /// Single fails on both zero and several matches, so every lookup also asserts that exactly one
    /// file was written.
    /// </summary>
    private static string Output(string prefix) { return Directory.GetFiles(Root, prefix + "*").Single(); }

    [Fact]
    public void ApprovedCodesGoToExcelAndExcludedToCsv()
    {
        // The first approved code contains < and &, which checks that the sheet XML is escaped;
        // one excluded code has to land in the CSV.
        WriteResult(License("paid", ""), "2026-11-01", "2026-11-30",
            "{'counts':{'operations':3,'candidates':3},'organisation':{'inn':'7701234567','name':'ООО Тест'}," +
            "'approved':[{'code':'0104600000000001215<A&b','price':1234.5},{'code':'0104600000000002215xyz','price':99}]," +
            "'excluded':[{'code':'0104600000000003215qqq','price':10,'reason':'Принадлежит другой организации','found':true,'owner':false}]}");

        string excel = Output("1_ПРОДАННЫЕ_WB_ЗАГРУЗИТЬ_В_ЧЕСТНЫЙ_ЗНАК_");
        Assert.Contains("_7701234567_2026-11-01_2026-11-30_", Path.GetFileName(excel));
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XDocument sheet;
        using (ZipArchive zip = ZipFile.OpenRead(excel)) using (Stream stream = zip.GetEntry("xl/worksheets/sheet1.xml").Open()) sheet = XDocument.Load(stream);
        // Each row becomes an array of "cell reference=value" strings, so the comparison checks
        // both position and content.
        string[][] rows = sheet.Descendants(ns + "row").Select(r => r.Elements(ns + "c").Select(c => (string)c.Attribute("r") + "=" + c.Value).ToArray()).ToArray();
        // There is no header row: codes go in column A and prices in column B, and 1234.5 and 99
        // keep the form given in the answer.
        Assert.Equal(new[] { new[] { "A1=0104600000000001215<A&b", "B1=1234.5" }, new[] { "A2=0104600000000002215xyz", "B2=99" } }, rows);
        // Code cells must be inline strings so that a spreadsheet treats the long digit runs as
        // text, not numbers.
        Assert.All(sheet.Descendants(ns + "c").Where(c => ((string)c.Attribute("r")).StartsWith("A")), c => Assert.Equal("inlineStr", (string)c.Attribute("t")));

        string[] csv = File.ReadAllLines(Output("2_НЕ_ЗАГРУЖАТЬ_НЕ_ПРОШЛИ_ПРОВЕРКУ_"));
        Assert.Equal(2, csv.Length);
        // The header line plus one row; strings are quoted, numbers are not, booleans appear as
        // True/False, and StartsWith leaves any later columns unchecked.
        Assert.StartsWith("\"0104600000000003215qqq\";10;\"Принадлежит другой организации\";True;False;", csv[1]);
    }

    [Fact]
    public void TrialLicenceNamesFilesFromTrialStart()
    {
        WriteResult(License("trial", "2026-11-10"), "2026-11-01", "2026-11-30",
            "{'counts':{},'organisation':{'inn':'770123456789'},'approved':[{'code':'0104600000000001215abc','price':1}]}");
        // With a trial licence the name starts at TrialFromDate 2026-11-10 instead of the
        // requested 2026-11-01, and a 12-digit INN is accepted.
        Assert.Contains("_770123456789_2026-11-10_2026-11-30_", Path.GetFileName(Output("1_")));
    }

    [Fact]
    public void StopsWithoutApprovedCodesOrWithoutInn()
    {
        Exception none = Assert.ThrowsAny<Exception>(() => WriteResult(License("paid", ""), "2026-11-01", "2026-11-30",
            "{'counts':{},'approved':[],'diagnostic':[{'source':'WB','orderId':'42','code':'0104600000000001215abc','operation':2,'decision':'исключён','note':'возврат'}]}"));
        Assert.StartsWith("Нет кодов, которые сейчас можно вывести из оборота", none.Message);
        // With no organisation in the answer, the diagnostic file name carries the
        // undetermined-INN marker, and it is still written before the exception.
        string[] diagnostic = File.ReadAllLines(Output("3_ТЕХНИЧЕСКАЯ_ДИАГНОСТИКА_ИНН_НЕ_ОПРЕДЕЛЕН_"));
        // Nine columns for six given keys: the three left unfilled come out as "", and the
        // operation is written unquoted.
        Assert.Equal("\"WB\";\"42\";\"\";\"0104600000000001215abc\";\"\";\"\";2;\"исключён\";\"возврат\"", diagnostic[1]);

        Exception noInn = Assert.ThrowsAny<Exception>(() => WriteResult(License("paid", ""), "2026-11-01", "2026-11-30",
            "{'counts':{},'organisation':{'inn':'12345'},'approved':[{'code':'0104600000000001215abc','price':1}]}"));
        // A five-digit INN is refused, while the 10- and 12-digit ones above pass.
        Assert.StartsWith("Сервер не смог определить ИНН", noInn.Message);
    }

    [Theory]
    [InlineData("", "2026-11-01\n2026-11-30\n", "Файл WB_TOKEN.txt рядом с программой пуст.")]
    [InlineData("wb-token", "01.11.2026\n2026-11-30\n", "Неверный формат даты.")]
    [InlineData("wb-token", "2026-11-30\n2026-11-01\n", "Конечная дата не может быть раньше начальной.")]
    [InlineData("wb-token", "2026-11-01\n2026-11-30\n", "Сервер программы вернул 403")]
    public void RunExportChecksInputThenSendsSignedRequest(string wbToken, string dates, string message)
    {
        // The client key is created first in the temporary XDG folder, because the request that
        // reaches the server is signed with it.
        Call("EnsureClientKey");
        File.WriteAllText(Path.Combine(Root, "WB_TOKEN.txt"), wbToken);
        File.WriteAllText(Path.Combine(Root, "CHZ_TOKEN.txt"), "chz-token");
        TextReader input = Console.In;
        // The two dates are read from the console, so Console.In is replaced and then restored in
        // finally, leaving other tests with the real input.
        Console.SetIn(new StringReader(dates));
        try { Assert.StartsWith(message, Assert.ThrowsAny<Exception>(() => Call("RunExport", License("paid", ""))).Message); }
        finally { Console.SetIn(input); }
    }
}
