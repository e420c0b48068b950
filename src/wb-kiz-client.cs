/*
 * A command-line client that licenses the installation and then asks a remote server to build an
 * export of marking codes for a chosen date range. On start it makes or loads a per-user ECDSA key
 * and derives a machine hash from it. It then either registers the install and polls until a
 * signed license arrives, or refreshes an existing license. Export requests are signed with the
 * client key, and every license or export reply must carry a valid server signature over its
 * base64 payload. Approved codes go to a minimal .xlsx, and rejected or diagnostic rows go to
 * semicolon CSV files beside the executable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Everything runs in one static class. The shared state is the install folder, the serializer, the
/// embedded server key, and the per-user files under LocalApplicationData.
/// </summary>
internal static class Program
{
    private const string AppName = "WB КИЗ — защищённая выгрузка";
    /// <summary>
    /// MaxJsonLength is raised to int.MaxValue so that large export replies do not exceed the
    /// serializer's default length limit.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// The byte-order mark (the "true" argument) is written at the start of both CSV reports.
    /// </summary>
    private static readonly UTF8Encoding Utf8Bom = new UTF8Encoding(true);
    // Этот публичный ключ должен совпадать с лицензионным сервером.
    private const string PublicX = "qC8kF6fUyk3TegBoeUuLq7DHgdQZzD2GAuXOIUkuu3g=";
    /// <summary>
    /// These are the two base64 coordinates of the server's P-256 public key. VerifyServer rebuilds
    /// a CNG public blob from them and checks every license and export payload against it.
    /// </summary>
    private const string PublicY = "7a7iIXO93WvXJbmiFAm94ord7JZKrKlL+1diDpizMPE=";
    /// <summary>
    /// The base directory is where license.json, the token files and all output reports are read
    /// and written.
    /// </summary>
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;

    [STAThread]
    private static int Main()
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.Title = AppName;
        // This forces TLS 1.2 for every HttpWebRequest made later by RequestRaw.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        try
        {
            Console.WriteLine(AppName);
            Console.WriteLine(new string('=', 34));
            // Licensing must finish first, because RunExport needs the license id, plan, trial
            // start date and export URL from it.
            LicenseInfo license = RequireLicense();
            RunExport(license);
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("ГОТОВО.");
            Console.ResetColor();
            Console.WriteLine("Нажмите Enter для закрытия.");
            Console.ReadLine();
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("ОШИБКА: " + ex.Message);
            Console.ResetColor();
            Console.WriteLine("Нажмите Enter для закрытия.");
            Console.ReadLine();
            return 1;
        }
    }

    /// <summary>
    /// Collects both tokens and the date range, warns trial users that earlier dates will be cut,
    /// sends the request, and hands the verified reply to WriteResult.
    /// </summary>
    private static void RunExport(LicenseInfo license)
    {
        string wbToken = ReadFolderToken("WB_TOKEN.txt", "ПЕРВОНАЧАЛЬНАЯ НАСТРОЙКА — WILDBERRIES", "Вставьте API-токен Wildberries и нажмите Enter.");
        string chzToken = ReadFolderToken("CHZ_TOKEN.txt", "ПЕРВОНАЧАЛЬНАЯ НАСТРОЙКА — ЧЕСТНЫЙ ЗНАК", "Вставьте токен Честного знака и нажмите Enter.");

        DateTime from = ReadDate("Введите начальную дату (ГГГГ-ММ-ДД): ");
        DateTime to = ReadDate("Введите конечную дату (ГГГГ-ММ-ДД): ");
        // Equal dates are accepted, so a single-day range such as 2024-05-01 to 2024-05-01 passes
        // this check.
        if (to < from) throw new Exception("Конечная дата не может быть раньше начальной.");
        // The yyyy-MM-dd form sorts in date order as a string, so a start of 2024-04-01 against a
        // trial date of 2024-05-01 compares below zero and triggers the warning. The request
        // itself still carries the date the user typed.
        if (license.Plan == "trial" && from.ToString("yyyy-MM-dd").CompareTo(license.TrialFromDate) < 0)
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("============================================================");
            Console.WriteLine("                 ПРОБНАЯ ВЕРСИЯ");
            Console.WriteLine("============================================================");
            Console.WriteLine("Вы выбрали период с " + from.ToString("yyyy-MM-dd") + " по " + to.ToString("yyyy-MM-dd") + ".");
            Console.WriteLine();
            Console.WriteLine("В пробной версии доступны данные только начиная с:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("                    " + license.TrialFromDate);
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine();
            Console.WriteLine("Поэтому программа фактически обработает период:");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("        " + license.TrialFromDate + " — " + to.ToString("yyyy-MM-dd"));
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine();
            Console.WriteLine("Более ранние даты будут автоматически пропущены.");
            Console.WriteLine("============================================================");
            Console.ResetColor();
            Console.WriteLine();
        }
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("[1/3] Сервер получает проданные КИЗ Wildberries...");
        Console.ResetColor();
        // The server fetches sales and checks codes. The client only receives the signed, decoded
        // result.
        Dictionary<string, object> response = RequestExport(license, wbToken, chzToken, from, to);
        WriteResult(license, from, to, response);
    }

    /// <summary>
    /// Turns the verified reply into the approved and excluded lists and writes the files. It
    /// throws when nothing was approved, so the Excel file is only created when there is at least
    /// one approved code.
    /// </summary>
    private static void WriteResult(LicenseInfo license, DateTime from, DateTime to, Dictionary<string, object> response)
    {
        // Get and AsDict make a missing or non-object "counts" fail with the invalid-JSON message.
        // Missing numbers inside it print as 0 through IntValue.
        Dictionary<string, object> counts = AsDict(Get(response, "counts"));
        Console.WriteLine("Операций WB: " + IntValue(Get(counts, "operations")) + "; продаж без возврата: " + IntValue(Get(counts, "candidates")));

        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("[2/3] Сервер проверил владельца и состояние в Честном знаке.");
        Console.ResetColor();

        List<OutputRow> rows = new List<OutputRow>();
        // Values treats a missing array as empty. Each element must be an object, otherwise AsDict
        // throws.
        foreach (object item in Values(Get(response, "approved")))
        {
            Dictionary<string, object> d = AsDict(item);
            rows.Add(new OutputRow { Code = Text(Get(d, "code")), Price = DecimalValue(Get(d, "price")) });
        }
        List<ExcludedRow> excluded = new List<ExcludedRow>();
        foreach (object item in Values(Get(response, "excluded")))
        {
            Dictionary<string, object> d = AsDict(item);
            excluded.Add(new ExcludedRow
            {
                Code = Text(Get(d, "code")), Price = DecimalValue(Get(d, "price")), Reason = Text(Get(d, "reason")),
                Found = BoolValue(Get(d, "found")), Owner = BoolValue(Get(d, "owner")), Sold = BoolValue(Get(d, "sold")),
                Elimination = IntValue(Get(d, "elimination")), Blocked = BoolValue(Get(d, "blocked")),
                Error = Text(Get(d, "error")), Message = Text(Get(d, "message"))
            });
        }

        // A missing or non-object "organisation" leaves both the INN and the name empty, with no
        // exception at this point.
        Dictionary<string, object> org = Get(response, "organisation") as Dictionary<string, object>;
        string inn = org == null ? string.Empty : Text(Get(org, "inn"));
        string orgName = org == null ? string.Empty : Text(Get(org, "name"));
        // An INN is only required when there are approved codes. With zero approved rows an
        // invalid INN just changes the file-name part.
        if (rows.Count > 0 && !ValidInn(inn)) throw new Exception("Сервер не смог определить ИНН владельца допущенных КИЗ.");
        if (rows.Count > 0)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Организация ЧЗ: " + (orgName.Length > 0 ? orgName + ", " : string.Empty) + "ИНН " + inn);
            Console.ResetColor();
        }

        string exportFrom = from.ToString("yyyy-MM-dd");
        // The file name shows the period the trial actually covers. For example, an entered start
        // of 2024-04-01 with a trial date of 2024-05-01 becomes 2024-05-01 in the suffix.
        if (license.Plan == "trial" && !string.IsNullOrWhiteSpace(license.TrialFromDate) && string.CompareOrdinal(exportFrom, license.TrialFromDate) < 0)
        {
            exportFrom = license.TrialFromDate;
        }

        // The local-time stamp to the second keeps repeated runs from reusing one file name.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string innPart = ValidInn(inn) ? inn : "ИНН_НЕ_ОПРЕДЕЛЕН";
        // Example suffix: 1234567890_2024-05-01_2024-05-31_20240601_120000, shared by all three
        // report files so they can be matched.
        string suffix = innPart + "_" + exportFrom + "_" + to.ToString("yyyy-MM-dd") + "_" + stamp;
        string excel = Path.Combine(Root, "1_ПРОДАННЫЕ_WB_ЗАГРУЗИТЬ_В_ЧЕСТНЫЙ_ЗНАК_" + suffix + ".xlsx");
        string csv = Path.Combine(Root, "2_НЕ_ЗАГРУЖАТЬ_НЕ_ПРОШЛИ_ПРОВЕРКУ_" + suffix + ".csv");
        string diagnosticCsv = Path.Combine(Root, "3_ТЕХНИЧЕСКАЯ_ДИАГНОСТИКА_" + suffix + ".csv");
        // The excluded CSV is written before the zero-approved check, so it exists even when the
        // run ends with an error.
        if (excluded.Count > 0) WriteExcluded(csv, excluded);

        Console.WriteLine("Допущено: " + rows.Count + "; исключено: " + excluded.Count);
        // When no code is approved, only the diagnostic file (report 3) is written, and the
        // exception message sends the user to reports 2 and 3.
        if (rows.Count == 0)
        {
            WriteDiagnostic(diagnosticCsv, Values(Get(response, "diagnostic")));
            throw new Exception("Нет кодов, которые сейчас можно вывести из оборота. Смотрите файлы №2 и №3.");
        }
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("[3/3] Создаю итоговый Excel...");
        Console.ResetColor();
        WriteExcel(excel, rows);
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine("Кодов для вывода: " + rows.Count);
        Console.WriteLine("ЗАГРУЗИТЕ В ЧЕСТНЫЙ ЗНАК: " + excel);
        Console.ResetColor();
    }

    /// <summary>
    /// Builds a request signed with the client key, posts it to the license's export URL, verifies
    /// the server's signature over the returned base64 payload, and returns the decoded inner JSON
    /// object.
    /// </summary>
    private static Dictionary<string, object> RequestExport(LicenseInfo license, string wbToken, string chzToken, DateTime from, DateTime to)
    {
        string machine = MachineHash();
        // The INN goes out as an empty string, and the same empty value is part of the signed
        // text.
        string inn = string.Empty;
        string start = from.ToString("yyyy-MM-dd");
        string end = to.ToString("yyyy-MM-dd");
        // The round-trip "o" format in UTC, together with the random nonce, is included in the
        // signed text.
        string timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        byte[] nonceBytes = new byte[16];
        // 16 random bytes become a 32-character uppercase hex nonce through Hex.
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(nonceBytes);
        string nonce = Hex(nonceBytes);
        // The signed text is newline-joined in this exact field order, starting with the tag
        // WBKIZ1. The tokens enter only as SHA-256 hex digests, while the raw tokens travel in the
        // body. Changing the order or any field breaks signature checks on the receiving side.
        string signedText = string.Join("\n", new[] { "WBKIZ1", license.Id, machine, inn, start, end, timestamp, nonce, Sha256Hex(wbToken), Sha256Hex(chzToken) });
        // UTF-8 bytes of the joined text are signed. SignClient opens the DPAPI-protected key each
        // time it is called.
        string signature = SignClient(Encoding.UTF8.GetBytes(signedText));

        Dictionary<string, object> request = new Dictionary<string, object>
        {
            { "licenseId", license.Id }, { "machineHash", machine }, { "inn", inn }, { "dateFrom", start }, { "dateTo", end },
            { "timestampUtc", timestamp }, { "nonce", nonce }, { "wbToken", wbToken }, { "chzToken", chzToken }, { "requestSignature", signature }
        };
        // RequestRaw wraps HTTP failures in an Exception whose InnerException is the WebException.
        // Here that exception goes straight up to Main.
        string raw = RequestRaw("POST", license.ExportUrl, Json.Serialize(request));
        Dictionary<string, object> response = Json.Deserialize<Dictionary<string, object>>(raw);
        string payload = Text(Get(response, "payload"));
        string serverSignature = Text(Get(response, "signature"));
        // The signature covers the payload string's UTF-8 bytes exactly as received, so the
        // payload must be verified before it is base64-decoded.
        if (payload.Length == 0 || !VerifyServer(Encoding.UTF8.GetBytes(payload), serverSignature)) throw new Exception("Сервер вернул ответ с неверной подписью.");
        // The payload is base64 of UTF-8 JSON. Malformed base64 throws a FormatException after the
        // signature has already matched.
        string inner = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
        return Json.Deserialize<Dictionary<string, object>>(inner);
    }

    /// <summary>
    /// Ensures a client key exists, obtains or refreshes license.json, and then accepts it only if
    /// the server signature, machine hash, expiry and HTTPS export URL all pass. It prints the
    /// license holder and returns the parsed fields.
    /// </summary>
    private static LicenseInfo RequireLicense()
    {
        // The key must exist before MachineHash, because the hash is derived from the key's public
        // coordinates.
        EnsureClientKey();
        string machine = MachineHash();
        string licensePath = Path.Combine(Root, "license.json");
        // The first run blocks inside AutomaticActivation until a license file is written or
        // polling gives up. Later runs try a refresh, which tolerates network failures.
        if (!File.Exists(licensePath))
        {
            AutomaticActivation(machine, licensePath);
        }
        else
        {
            RefreshLicense(machine, licensePath);
        }
        // The file is read again after activation or refresh, so a newly downloaded license goes
        // through the same checks below.
        Dictionary<string, object> envelope = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(licensePath, Encoding.UTF8));
        string payload = Text(Get(envelope, "payload"));
        string signature = Text(Get(envelope, "signature"));
        // The envelope signature is checked here whether the file came from the server just now or
        // already sat on disk.
        if (payload.Length == 0 || !VerifyServer(Encoding.UTF8.GetBytes(payload), signature)) throw new Exception("Подпись license.json неверна.");
        string inner = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
        Dictionary<string, object> data = Json.Deserialize<Dictionary<string, object>>(inner);
        LicenseInfo info = new LicenseInfo
        {
            Id = Text(Get(data, "licenseId")), Customer = Text(Get(data, "customer")), ExpiresUtc = Text(Get(data, "expiresUtc")),
            MachineHash = Text(Get(data, "machineHash")), ExportUrl = Text(Get(data, "validationUrl")), Inn = Text(Get(data, "inn")),
            Plan = Text(Get(data, "plan")), TrialFromDate = Text(Get(data, "trialFromDate"))
        };
        // The machine hash comes from this user's key. A license file copied to another account or
        // computer, which has a different key, fails this check.
        if (!string.Equals(machine, info.MachineHash, StringComparison.Ordinal)) throw new Exception("Лицензия выдана для другого компьютера.");
        DateTime expires;
        // AssumeUniversal together with AdjustToUniversal reads a value without a zone as UTC. An
        // unparsable or empty expiry is rejected.
        if (!DateTime.TryParse(info.ExpiresUtc, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires))
            throw new Exception("В лицензии указана неверная дата.");
        // An expired license is not refreshed here. The user sees the saved activation code, when
        // it has 6 characters, so they can renew it on the site.
        if (DateTime.UtcNow > expires.ToUniversalTime())
        {
            // ReadActivationCode returns an empty string if the state file is missing or
            // unreadable, and then the renewal lines are left out.
            string activationCode = ReadActivationCode();
            string message = "Срок лицензии закончился " + expires.ToLocalTime().ToString("dd.MM.yyyy") + ".";
            if (activationCode.Length == 6)
            {
                message += Environment.NewLine + "Код этой установки: " + activationCode + Environment.NewLine + "Продлить лицензию: https://wbkiz-license.example/wb-kiz/";
            }
            throw new Exception(message);
        }
        if (!Uri.IsWellFormedUriString(info.ExportUrl, UriKind.Absolute) || !info.ExportUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) throw new Exception("В лицензии указан неверный адрес сервера.");
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine("Лицензия: " + info.Customer + ", до " + expires.ToLocalTime().ToString("dd.MM.yyyy"));
        if (info.Plan == "trial")
        {
            Console.WriteLine("Пробный режим: можно выбрать любой период; программа покажет данные только начиная с " + info.TrialFromDate + ".");
        }
        Console.ResetColor();
        return info;
    }

    /// <summary>
    /// Asks the status endpoint whether a newer license is ready and, if so, overwrites
    /// license.json with it after checking its signature. Network failures are swallowed so an
    /// existing license can still be used offline.
    /// </summary>
    private static void RefreshLicense(string machine, string licensePath)
    {
        try
        {
            Dictionary<string, object> request = new Dictionary<string, object>
            {
                { "machineHash", machine }
            };
            string raw = RequestRaw("POST", "https://wbkiz-license.example/api/wb-kiz-license/v1/status", Json.Serialize(request));
            Dictionary<string, object> response = Json.Deserialize<Dictionary<string, object>>(raw);
            string code = Text(Get(response, "code"));
            // A 6-character code from the status reply is stored for display when the license has
            // expired.
            if (code.Length == 6) SaveActivationCode(code);
            object readyValue = Get(response, "ready");
            // "ready" is accepted as either a JSON boolean or a string. Its invariant text must
            // equal "True" ignoring case, so true, "true" and "TRUE" all count.
            bool ready = readyValue != null && string.Equals(Convert.ToString(readyValue, CultureInfo.InvariantCulture), "True", StringComparison.OrdinalIgnoreCase);
            if (!ready) return;

            object freshLicense = Get(response, "license");
            if (freshLicense == null) return;
            // The license object is serialized back to JSON text. Only the payload string inside
            // it is signed, so the signature still matches after this round-trip.
            string freshText = Json.Serialize(freshLicense);
            Dictionary<string, object> envelope = Json.Deserialize<Dictionary<string, object>>(freshText);
            string payload = Text(Get(envelope, "payload"));
            string signature = Text(Get(envelope, "signature"));
            // A badly signed update is not a WebException, so it escapes the catch below and stops
            // the program instead of being silently ignored.
            if (payload.Length == 0 || !VerifyServer(Encoding.UTF8.GetBytes(payload), signature))
                throw new Exception("Сервер прислал обновление лицензии с неверной подписью.");
            // The file is written without a BOM. RequireLicense reads it back with UTF-8 right
            // after this.
            File.WriteAllText(licensePath, freshText, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            // Имеющуюся действующую лицензию всё равно проверит подпись и срок ниже.
            if (!(ex is WebException || ex.InnerException is WebException)) throw;
        }
    }

    /// <summary>
    /// Registers this install's public key and machine hash, shows and copies the 6-character
    /// activation code, and then polls the status endpoint until a signed license arrives or the
    /// attempt limit is reached.
    /// </summary>
    private static void AutomaticActivation(string machine, string licensePath)
    {
        byte[] blob = ClientPublicBlob();
        // A CNG P-256 public blob has an 8-byte header followed by X and Y, each 32 bytes, so
        // offsets 8 and 40 select the two coordinates.
        byte[] x = new byte[32]; byte[] y = new byte[32]; Buffer.BlockCopy(blob, 8, x, 0, 32); Buffer.BlockCopy(blob, 40, y, 0, 32);
        Dictionary<string, object> request = new Dictionary<string, object>
        {
            { "machineHash", machine }, { "publicX", Convert.ToBase64String(x) }, { "publicY", Convert.ToBase64String(y) },
            { "computerName", Environment.MachineName }, { "createdUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
        };
        string raw = RequestRaw("POST", "https://wbkiz-license.example/api/wb-kiz-license/v1/register", Json.Serialize(request));
        Dictionary<string, object> response = Json.Deserialize<Dictionary<string, object>>(raw);
        string code = Text(Get(response, "code"));
        // Registration must yield exactly 6 characters. Any other length stops activation before
        // polling starts.
        if (code.Length != 6) throw new Exception("Сервер не выдал код активации.");
        SaveActivationCode(code);

        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("==================================");
        Console.WriteLine("       КОД АКТИВАЦИИ: " + code);
        Console.WriteLine("==================================");
        Console.ResetColor();
        Console.WriteLine();
        // Clipboard needs an STA thread, which Main provides. Any clipboard failure falls back to
        // asking the user to copy the code by hand.
        try { Clipboard.SetText(code); Console.ForegroundColor = ConsoleColor.Green; Console.WriteLine("Код уже скопирован в буфер обмена."); Console.ResetColor(); }
        catch { Console.WriteLine("Скопируйте код вручную."); }
        Console.WriteLine();
        Console.WriteLine("Для активации откройте:");
        Console.WriteLine("https://wbkiz-license.example/wb-kiz/");
        Console.WriteLine("Вставьте скопированный код и получите 3 дня бесплатного доступа.");
        Console.WriteLine("Если вы скачали программу через Telegram, используйте этот же код на сайте.");
        Console.WriteLine("После активации программа продолжит работу автоматически.");
        Console.WriteLine();
        Console.Write("Ожидание активации");
        Dictionary<string, object> status = new Dictionary<string, object> { { "machineHash", machine } };
        // The loop makes 300 attempts with a 3-second sleep before each, so it waits about 15
        // minutes. A dot appears every 10 attempts, about every 30 seconds.
        for (int i = 0; i < 300; i++)
        {
            System.Threading.Thread.Sleep(3000);
            try
            {
                string statusRaw = RequestRaw("POST", "https://wbkiz-license.example/api/wb-kiz-license/v1/status", Json.Serialize(status));
                Dictionary<string, object> statusResponse = Json.Deserialize<Dictionary<string, object>>(statusRaw);
                object readyValue = Get(statusResponse, "ready");
                bool ready = readyValue != null && string.Equals(Convert.ToString(readyValue, CultureInfo.InvariantCulture), "True", StringComparison.OrdinalIgnoreCase);
                if (ready)
                {
                    object licenseValue = Get(statusResponse, "license");
                    if (licenseValue == null) throw new Exception("Сервер сообщил о лицензии, но не передал её.");
                    string licenseJson = Json.Serialize(licenseValue);
                    Dictionary<string, object> envelope = Json.Deserialize<Dictionary<string, object>>(licenseJson);
                    string payload = Text(Get(envelope, "payload")); string signature = Text(Get(envelope, "signature"));
                    if (payload.Length == 0 || !VerifyServer(Encoding.UTF8.GetBytes(payload), signature)) throw new Exception("Получена лицензия с неверной подписью.");
                    File.WriteAllText(licensePath, licenseJson, new UTF8Encoding(false));
                    Console.WriteLine();
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Лицензия получена. Активация завершена.");
                    Console.ResetColor();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Network errors, whether raw or wrapped by RequestRaw, let polling continue. A
                // missing license body, a bad signature, or a JSON error ends activation at once.
                if (!(ex is WebException || ex.InnerException is WebException)) throw;
            }
            if ((i + 1) % 10 == 0) Console.Write(".");
        }
        Console.WriteLine();
        // The code is repeated so that the user can finish activation on the site and start the
        // program again.
        throw new Exception("Лицензия пока не выдана. Код активации: " + code + ". Запустите программу ещё раз после активации.");
    }

    private static string ClientKeyPath()
    {
        return StatePath("client-key");
    }

    private static string ActivationCodePath()
    {
        return StatePath("activation-code");
    }

    /// <summary>
    /// The code is trimmed and upper-cased. Anything other than 6 characters afterwards is silently
    /// not saved.
    /// </summary>
    private static void SaveActivationCode(string code)
    {
        code = (code ?? string.Empty).Trim().ToUpperInvariant();
        if (code.Length == 6)
        {
            File.WriteAllText(ActivationCodePath(), code, new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Any read failure is reported as an empty code instead of an exception, because this is only
    /// called while building the expiry message.
    /// </summary>
    private static string ReadActivationCode()
    {
        try
        {
            string path = ActivationCodePath();
            if (!File.Exists(path)) return string.Empty;
            return File.ReadAllText(path, Encoding.UTF8).Trim().ToUpperInvariant();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Creates a P-256 signing key once per Windows user and stores its private blob encrypted with
    /// DPAPI for the current user. If the file exists it is kept, so the machine hash stays stable
    /// across runs.
    /// </summary>
    private static void EnsureClientKey()
    {
        if (File.Exists(ClientKeyPath())) return;
        // Plaintext export is allowed so that the private blob can be exported and stored in the
        // file instead of a CNG key container.
        CngKeyCreationParameters p = new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.AllowPlaintextExport, KeyUsage = CngKeyUsages.Signing };
        using (CngKey key = CngKey.Create(CngAlgorithm.ECDsaP256, null, p))
        {
            byte[] private_blob = key.Export(CngKeyBlobFormat.EccPrivateBlob);
            File.WriteAllBytes(ClientKeyPath(), ProtectedData.Protect(private_blob, null, DataProtectionScope.CurrentUser));
        }
    }

    /// <summary>
    /// Decrypts the stored blob and imports it as a new CngKey. Callers dispose it, and DPAPI fails
    /// if another user tries to decrypt the file.
    /// </summary>
    private static CngKey OpenClientKey()
    {
        byte[] protectedBlob = File.ReadAllBytes(ClientKeyPath());
        byte[] blob = ProtectedData.Unprotect(protectedBlob, null, DataProtectionScope.CurrentUser);
        return CngKey.Import(blob, CngKeyBlobFormat.EccPrivateBlob);
    }

    /// <summary>
    /// Callers slice this blob's coordinates at fixed offsets, as described at AutomaticActivation.
    /// </summary>
    private static byte[] ClientPublicBlob()
    {
        using (CngKey key = OpenClientKey()) return key.Export(CngKeyBlobFormat.EccPublicBlob);
    }

    /// <summary>
    /// Identifies this user's install by its public key. The 64 coordinate bytes after the 8-byte
    /// header are hashed with SHA-256, and of the 64 hex characters only the first 32 are kept.
    /// </summary>
    private static string MachineHash()
    {
        byte[] blob = ClientPublicBlob();
        byte[] raw = new byte[64]; Buffer.BlockCopy(blob, 8, raw, 0, 64);
        using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(raw)).Substring(0, 32);
    }

    /// <summary>
    /// With HashAlgorithm set to SHA-256, SignData hashes the data itself. The signature is
    /// returned as base64.
    /// </summary>
    private static string SignClient(byte[] data)
    {
        using (CngKey key = OpenClientKey()) using (ECDsaCng ecdsa = new ECDsaCng(key)) { ecdsa.HashAlgorithm = CngAlgorithm.Sha256; return Convert.ToBase64String(ecdsa.SignData(data)); }
    }

    /// <summary>
    /// Rebuilds the server public key from the embedded coordinates on each call. Any failure,
    /// including bad base64 or a wrong signature length, is turned into false, so callers only see
    /// "invalid signature".
    /// </summary>
    private static bool VerifyServer(byte[] data, string signatureBase64)
    {
        try
        {
            byte[] x = Convert.FromBase64String(PublicX); byte[] y = Convert.FromBase64String(PublicY);
            byte[] blob = new byte[8 + x.Length + y.Length];
            // The 8-byte header is a fixed 4-byte constant and then the 4-byte coordinate length
            // 32. BitConverter writes both in the machine's byte order.
            Buffer.BlockCopy(BitConverter.GetBytes(827540293u), 0, blob, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(32), 0, blob, 4, 4);
            Buffer.BlockCopy(x, 0, blob, 8, x.Length); Buffer.BlockCopy(y, 0, blob, 8 + x.Length, y.Length);
            using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob)) using (ECDsaCng ecdsa = new ECDsaCng(key))
            { ecdsa.HashAlgorithm = CngAlgorithm.Sha256; return ecdsa.VerifyData(data, Convert.FromBase64String(signatureBase64)); }
        }
        catch { return false; }
    }

    /// <summary>
    /// Sends a JSON body and returns the response text. On an HTTP or network error it throws an
    /// Exception carrying the status code (0 when there is no response) and any server "message",
    /// with the WebException kept as InnerException for the callers' filters.
    /// </summary>
    private static string RequestRaw(string method, string uri, string body)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            // 600000 ms is 10 minutes, for both the whole request and each read or write, because
            // the export is done on the server in one call.
            request.Timeout = 600000;
            request.ReadWriteTimeout = 600000;
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.UserAgent = "WBKizProtected/2.0";
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bodyBytes.Length;
            // ContentLength is set from the UTF-8 byte count before the stream is opened.
            // Non-ASCII text makes it larger than the character count.
            using (Stream stream = request.GetRequestStream()) stream.Write(bodyBytes, 0, bodyBytes.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
        catch (WebException ex)
        {
            // The response body of an error reply is read only to pick up a JSON "message" field.
            HttpWebResponse response = ex.Response as HttpWebResponse; int status = response == null ? 0 : (int)response.StatusCode; string error = string.Empty;
            // When there is no response, or the body is not a JSON object with "message", this
            // empty catch leaves error empty and the generic status message is used.
            try { using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) { string raw = reader.ReadToEnd(); Dictionary<string, object> data = Json.Deserialize<Dictionary<string, object>>(raw); error = Text(Get(data, "message")); } } catch { }
            throw new Exception("Сервер программы вернул " + status + (error.Length > 0 ? ": " + error : "."), ex);
        }
    }

    /// <summary>
    /// Creates the per-user application folder if needed. Every state file lives there with the
    /// extension .bin.
    /// </summary>
    private static string SecretPath(string name) { string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WBKizProtected"); Directory.CreateDirectory(dir); return Path.Combine(dir, name + ".bin"); }

    /// <summary>
    /// The state_ prefix keeps the client key and activation code files apart inside the shared
    /// folder.
    /// </summary>
    private static string StatePath(string name)
    {
        return SecretPath("state_" + name);
    }

    /// <summary>
    /// Returns a token from a file beside the program when the file exists. Otherwise it prompts
    /// with masked input and saves the result there, so the next run reads it without asking.
    /// </summary>
    private static string ReadFolderToken(string fileName, string title, string prompt)
    {
        string path = Path.Combine(Root, fileName);
        if (File.Exists(path))
        {
            string fromFile = File.ReadAllText(path, Encoding.UTF8).Trim();
            // An existing but empty or whitespace-only file is an error and is not re-prompted, so
            // the user has to fix or delete the file.
            if (fromFile.Length == 0) throw new Exception("Файл " + fileName + " рядом с программой пуст.");
            return fromFile;
        }

        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine(title);
        Console.ResetColor();
        Console.WriteLine(prompt);
        Console.WriteLine("Токен будет сохранён в файле " + fileName + " в этой же папке:");
        Console.WriteLine(Root);
        Console.Write("> ");
        // Surrounding whitespace is trimmed. An empty result stops the run and nothing is saved.
        string typed = ReadHiddenLine().Trim();
        if (typed.Length == 0) throw new Exception("Токен не введён.");

        // The trailing newline is removed by Trim the next time the file is read.
        File.WriteAllText(path, typed + Environment.NewLine, Encoding.UTF8);
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine("Сохранено: " + path);
        Console.ResetColor();
        return typed;
    }

    /// <summary>
    /// Reads one line without echoing it, shows an asterisk for each printable key, and returns the
    /// text when Enter is pressed.
    /// </summary>
    private static string ReadHiddenLine()
    {
        StringBuilder builder = new StringBuilder();
        while (true)
        {
            ConsoleKeyInfo key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter) { Console.WriteLine(); break; }
            // Backspace removes the last character and erases one asterisk by stepping back,
            // printing a space and stepping back again. It does nothing on empty input.
            if (key.Key == ConsoleKey.Backspace)
            {
                if (builder.Length > 0)
                {
                    builder.Length--;
                    Console.Write("\b \b");
                }
                continue;
            }
            // Control characters such as Tab or Escape are ignored and not added to the token.
            if (!char.IsControl(key.KeyChar))
            {
                builder.Append(key.KeyChar);
                Console.Write("*");
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// The value is escaped for XML text, and null is mapped to an empty string on both sides of
    /// the call.
    /// </summary>
    private static string XmlEscape(string value) { return SecurityElement.Escape(value ?? string.Empty) ?? string.Empty; }
    /// <summary>
    /// Each entry is written as UTF-8 without a BOM, at optimal compression.
    /// </summary>
    private static void AddZipText(ZipArchive zip, string name, string text)
    {
        ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using (Stream stream = entry.Open()) using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(text);
    }

    /// <summary>
    /// Writes a minimal SpreadsheetML package by hand: content types, relationships, one workbook
    /// and one sheet. Each row holds the code as an inline string in column A and the price as a
    /// number in column B. There is no header row.
    /// </summary>
    private static void WriteExcel(string path, List<OutputRow> rows)
    {
        // An existing file is deleted first because CreateNew would fail if it were there.
        if (File.Exists(path)) File.Delete(path);
        using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite))
        using (ZipArchive zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            // The Override entries must list exactly the workbook and sheet parts added below, or
            // spreadsheet programs reject the package.
            AddZipText(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
            AddZipText(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            AddZipText(zip, "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Коды для вывода\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            AddZipText(zip, "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            StringBuilder sheet = new StringBuilder();
            sheet.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sheet.Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
            sheet.Append("<cols>");
            sheet.Append("<col min=\"1\" max=\"1\" width=\"42\" customWidth=\"1\"/>");
            sheet.Append("<col min=\"2\" max=\"2\" width=\"14\" customWidth=\"1\"/>");
            sheet.Append("</cols>");
            sheet.Append("<sheetData>");
            for (int i = 0; i < rows.Count; i++)
            {
                // Spreadsheet rows start at 1, so list index 0 becomes row 1 with cells A1 and B1.
                int excelRow = i + 1;
                sheet.Append("<row r=\"").Append(excelRow).Append("\">");
                // Codes are stored as inline strings so that long digit strings are not turned
                // into numbers. xml:space preserve keeps leading or trailing spaces.
                sheet.Append("<c r=\"A").Append(excelRow).Append("\" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                    .Append(XmlEscape(rows[i].Code))
                    .Append("</t></is></c>");
                // The invariant culture always gives a dot decimal point, for example 1250.50, as
                // the XML number format requires.
                sheet.Append("<c r=\"B").Append(excelRow).Append("\"><v>")
                    .Append(rows[i].Price.ToString(CultureInfo.InvariantCulture))
                    .Append("</v></c>");
                sheet.Append("</row>");
            }
            sheet.Append("</sheetData></worksheet>");
            AddZipText(zip, "xl/worksheets/sheet1.xml", sheet.ToString());
        }
    }

    /// <summary>
    /// Writes the rejected codes as a semicolon-separated CSV with a BOM. Text fields are quoted by
    /// Csv, while prices, flags and the status number are written bare.
    /// </summary>
    private static void WriteExcluded(string path, List<ExcludedRow> rows)
    {
        using (StreamWriter writer = new StreamWriter(path, false, Utf8Bom))
        {
            writer.WriteLine("Код маркировки;Цена;Причина исключения;Найден в ЧЗ;Принадлежит организации;Продан;Статус выбытия;Заблокирован;Код ошибки;Сообщение ЧЗ");
            // Booleans print as True or False and the price uses the invariant dot format, so the
            // columns do not depend on the system locale.
            foreach (ExcludedRow row in rows)
                writer.WriteLine(Csv(row.Code) + ";" + row.Price.ToString(CultureInfo.InvariantCulture) + ";" + Csv(row.Reason) + ";" + row.Found + ";" + row.Owner + ";" + row.Sold + ";" + row.Elimination + ";" + row.Blocked + ";" + Csv(row.Error) + ";" + Csv(row.Message));
        }
    }

    /// <summary>
    /// Writes the server's per-operation diagnostic rows. Each element must be an object, otherwise
    /// AsDict throws part way through the file.
    /// </summary>
    private static void WriteDiagnostic(string path, IEnumerable rows)
    {
        using (StreamWriter writer = new StreamWriter(path, false, Utf8Bom))
        {
            writer.WriteLine("Источник;Номер заказа;Идентификатор продажи;Код маркировки;Ключ кода;Дата;Тип операции;Решение;Пояснение");
            foreach (object item in rows)
            {
                Dictionary<string, object> d = AsDict(item);
                writer.WriteLine(Csv(Text(Get(d, "source"))) + ";" + Csv(Text(Get(d, "orderId"))) + ";" + Csv(Text(Get(d, "saleId"))) + ";" + Csv(Text(Get(d, "code"))) + ";" + Csv(Text(Get(d, "codeKey"))) + ";" + Csv(Text(Get(d, "date"))) + ";" + IntValue(Get(d, "operation")) + ";" + Csv(Text(Get(d, "decision"))) + ";" + Csv(Text(Get(d, "note"))));
            }
        }
    }

    /// <summary>
    /// Anything that is not enumerable, including null, is treated as an empty sequence. A string
    /// would enumerate as its characters.
    /// </summary>
    private static IEnumerable Values(object value) { return value as IEnumerable ?? new object[0]; }
    /// <summary>
    /// Always quotes the value and doubles inner quotes, so a"b becomes "a""b" and null becomes "".
    /// </summary>
    private static string Csv(string value) { return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\""; }
    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted after trimming, so 2024-5-1 is rejected. A null
    /// input from end of stream also fails parsing.
    /// </summary>
    private static DateTime ReadDate(string prompt) { Console.Write(prompt); DateTime d; if (!DateTime.TryParseExact((Console.ReadLine() ?? string.Empty).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) throw new Exception("Неверный формат даты."); return d; }
    /// <summary>
    /// A value is a valid INN only with 10 or 12 characters, all digits.
    /// </summary>
    private static bool ValidInn(string value) { return value != null && (value.Length == 10 || value.Length == 12) && value.All(char.IsDigit); }
    /// <summary>
    /// Converts any JSON value to invariant text. Null becomes an empty string, and a boolean true
    /// becomes "True".
    /// </summary>
    private static string Text(object value) { return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty; }
    /// <summary>
    /// Commas are turned into dots before parsing, so "12,50" becomes 12.50. Unparsable or missing
    /// values become 0.
    /// </summary>
    private static decimal DecimalValue(object value) { decimal d; return decimal.TryParse(Text(value).Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0; }
    /// <summary>
    /// This uses the current culture. Values that do not parse as a whole integer, such as 3.5 or
    /// an empty string, give 0.
    /// </summary>
    private static int IntValue(object value) { int i; return int.TryParse(Text(value), out i) ? i : 0; }
    /// <summary>
    /// Only text that parses as true, in any case, gives true. Missing or other values give false.
    /// </summary>
    private static bool BoolValue(object value) { bool b; return bool.TryParse(Text(value), out b) && b; }
    /// <summary>
    /// Tolerates a null dictionary and missing keys, returning null for both. AsDict or the
    /// converters then decide what happens.
    /// </summary>
    private static object Get(Dictionary<string, object> dict, string key) { object value; return dict != null && dict.TryGetValue(key, out value) ? value : null; }
    /// <summary>
    /// Any value that is not a JSON object is reported as invalid server JSON, which gives a single
    /// error message for malformed replies.
    /// </summary>
    private static Dictionary<string, object> AsDict(object value) { Dictionary<string, object> d = value as Dictionary<string, object>; if (d == null) throw new Exception("Сервер вернул неверный JSON."); return d; }
    /// <summary>
    /// Produces uppercase hex without separators, two characters per byte.
    /// </summary>
    private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", string.Empty); }
    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 uppercase hex characters. Used so the signed text
    /// holds token digests instead of the tokens.
    /// </summary>
    private static string Sha256Hex(string value) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value))); }

    /// <summary>
    /// Fields read from the verified license payload. ExportUrl comes from the payload's
    /// validationUrl key.
    /// </summary>
    private sealed class LicenseInfo
    {
        public string Id;
        public string Customer;
        public string ExpiresUtc;
        public string MachineHash;
        public string ExportUrl;
        public string Inn;
        public string Plan;
        public string TrialFromDate;
    }

    /// <summary>
    /// One approved code and its price, written as one spreadsheet row.
    /// </summary>
    private sealed class OutputRow
    {
        public string Code;
        public decimal Price;
    }

    /// <summary>
    /// One rejected code with the server's reason, its check flags, the status number and any error
    /// text, written as one CSV line.
    /// </summary>
    private sealed class ExcludedRow
    {
        public string Code;
        public decimal Price;
        public string Reason;
        public bool Found;
        public bool Owner;
        public bool Sold;
        public int Elimination;
        public bool Blocked;
        public string Error;
        public string Message;
    }
}
