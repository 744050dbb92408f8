// 대역(stand-in): 스캔 프로그램 제조사 설치 파일(EPSON Scan 2, NAPS2, Canon, solrilio FTP)의 Setup.exe.
// 같은 폴더의 bundle.txt(product=, version=, silent=, model=)를 읽는다. 조용한 설치 인자(silent)가
// 없으면 대화형 설치라 여기서는 못 한다고 끝낸다. 설치 흔적은 CommonApplicationData/<product>/installed.txt,
// model=<기종ID>;<기종 이름> 이 있으면(EPSON) <product>/Models/<기종ID>/<기종id>.db(안에 <기종ID>.json)를 남긴다.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

static class Setup
{
    static int Main(string[] args)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        var kv = new Dictionary<string, string>();
        foreach (var line in File.ReadAllLines(Path.Combine(here, "bundle.txt"), Encoding.UTF8))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
        string silent;
        if (kv.TryGetValue("silent", out silent) && Array.IndexOf(args, silent) < 0)
        {
            Console.Error.WriteLine("대화형 설치는 지원하지 않음 — " + silent + " 로 실행해 주세요");
            return 2;
        }
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), kv["product"]);
        Directory.CreateDirectory(root);

        string model;
        if (kv.TryGetValue("model", out model))
        {
            var parts = model.Split(';');
            string id = parts[0], name = parts[1];
            string dir = Path.Combine(root, "Models", id);
            Directory.CreateDirectory(dir);
            string db = Path.Combine(dir, id.ToLowerInvariant() + ".db");
            if (File.Exists(db)) File.Delete(db);
            string names = "{\"array_str\": [\"" + name + "\"]}";
            string json = "{\"HardwareInfo\": [{"
                + "\"ESModelID\": {\"string\": \"" + id.Substring(2) + "\"}, "
                + "\"ESProductID\": {\"string\": \"" + id + "\"}, "
                + "\"ESModelName\": {\"string\": \"" + name + "\"}, "
                + "\"ESIconFileName\": {\"string\": \"" + id + ".png\"}, "
                + "\"ESTWAINID\": " + names + ", \"ESProductName\": " + names + ", \"ESDeviceID\": " + names + "}]}";
            using (var z = ZipFile.Open(db, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry(id + ".json").Open(), new UTF8Encoding(false)))
                w.Write(json);
        }
        File.WriteAllText(Path.Combine(root, "installed.txt"),
            "version=" + (kv.ContainsKey("version") ? kv["version"] : "") + "\nargs=" + string.Join(" ", args)
            + "\nat=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
        Console.WriteLine("설치 완료: " + root);
        return 0;
    }
}
