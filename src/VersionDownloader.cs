/*
 * Keeps the local database, image and firmware files in step with an update server. Start loads
 * the stored fw_info.json and db_info.json into ModelManager. When either file is missing, it
 * first copies both from StreamingAssets and unpacks the bundled patch.zip into the patch folder.
 * DownloadJson then fetches the remote database info, then the remote image and firmware info, and
 * calls DownloadFile for each entry whose version is newer or whose URL changed. Results go to
 * ModelManager's LocalVersion, LocalVersionInfoDB and IsNetwork, and each outcome of DownloadJson,
 * success or failure, calls UIManager.InitUsb.
 */
using System.Collections;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using System;
using System.Collections.Generic;

/// <summary>
/// Shape of db_info.json and of each entry in fw_info.json; JsonUtility fills these public fields
/// by name, so they must match the JSON keys.
/// </summary>
[Serializable]
public class VersionInfo
{
    public string current_version;
    public string last_updated;
    public string file_name;
    public string file_url;

    /// <summary>
    /// Turns a dotted version into one number by weighting each part by a power of 100, counted
    /// from the right: "1.2.3" gives 1*10000 + 2*100 + 3 = 10203. Parts equal to "0" would add
    /// nothing, so skipping them leaves the sum unchanged.
    /// </summary>
    public static long GetVersion(string ver)
    {
        string[] parts = ver.Split(".");
        long val = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i] == "0")
                continue;
            val += (long.Parse(parts[i]) * (long)Mathf.Pow(100, (parts.Length - i - 1)));
        }

        return val;
    }
}
/// <summary>
/// Shape of fw_info.json; DownloadJson compares the image and firmware entries separately.
/// </summary>
[Serializable]
public class Root
{
    public VersionInfo image;
    public VersionInfo firmware;
}

public class VersionDownloader : MonoBehaviour
{
    // The UPDATE_INFO_URL setting, when it is given, points at another update server's info.
    private static readonly string fwInfoUrl = (Environment.GetEnvironmentVariable("UPDATE_INFO_URL") ?? "https://updates.example/7000i/info/") + "fw_info.json";
    /// <summary>
    /// Both URLs share one base, so the database and firmware info files are expected side by side.
    /// </summary>
    private static readonly string dbInfoUrl = (Environment.GetEnvironmentVariable("UPDATE_INFO_URL") ?? "https://updates.example/7000i/info/") + "db_info.json";

    IEnumerator Start()
    {
        string jsonfwInfo = FileUtil.readStringFromFile("fw_info.json");
        string jsondbInfo = FileUtil.readStringFromFile("db_info.json");
        // When both stored info files have text, they go straight into the models; otherwise the
        // bundled copies are set up first.
        if (string.IsNullOrEmpty(jsonfwInfo) || string.IsNullOrEmpty(jsondbInfo))
        {
            // Each read saves the StreamingAssets copy under the same name through OnFileLoaded,
            // so the readStringFromFile calls in the callback below find them.
            yield return StartCoroutine(FileUtil.CoReadStreamingAsset("fw_info.json", OnFileLoaded));
            yield return StartCoroutine(FileUtil.CoReadStreamingAsset("db_info.json", OnFileLoaded));
            // The models are filled only after the zip has been unpacked, and only when the copy
            // and unzip report success.
            yield return StartCoroutine(CopyBinaryFileFromStreamingAssets("patch.zip", "temp.zip", (ret) =>
            {
                if (!ret)
                {
                    Debug.LogError("파일 카피 실패");
                    return;
                }
                string tmpLocalFwInfo = FileUtil.readStringFromFile("fw_info.json");
                ModelManager.Instance.LocalVersion.Set(JsonUtility.FromJson<Root>(tmpLocalFwInfo));
                string tmpLocalDbInfo = FileUtil.readStringFromFile("db_info.json");
                ModelManager.Instance.LocalVersionInfoDB.Set(JsonUtility.FromJson<VersionInfo>(tmpLocalDbInfo));
                
            }));
            StartCoroutine(DownloadJson());

            // Without this yield break, the code below would load the files a second time and
            // start DownloadJson twice.
            yield break;

        }
        ModelManager.Instance.LocalVersion.Set(JsonUtility.FromJson<Root>(jsonfwInfo));
        ModelManager.Instance.LocalVersionInfoDB.Set(JsonUtility.FromJson<VersionInfo>(jsondbInfo));
        StartCoroutine(DownloadJson());
    }

    void OnFileLoaded(string result, string error, string fileName)
    {
        if (!string.IsNullOrEmpty(error))
        {
            Debug.LogError("Load failed: " + error);
            return;
        }

        // The text is saved under its own file name, which is the name Start reads back
        // afterwards.
        FileUtil.writeStringToFile(result, fileName);
        Debug.Log("Loaded content:\n" + result);
    }
    /// <summary>
    /// Copies the bundled zip to temp.zip in the FileUtil folder, then unpacks it; nothing in the
    /// body waits, so the copy finishes within one frame.
    /// </summary>
    IEnumerator CopyBinaryFileFromStreamingAssets(string fileName, string target, UnityAction<bool> onCompleted)
    {
        string path = Path.Combine(Application.streamingAssetsPath, fileName);
        string dst = FileUtil.GetPath(target);
        path = Path.GetFullPath(path);
        if (!File.Exists(path))
        {
            Debug.LogError("원본 파일이 존재하지 않습니다: " + path);
            onCompleted.Invoke(false);
            yield break;
        }

        byte[] data = File.ReadAllBytes(path);
        File.WriteAllBytes(dst, data);
        Debug.Log("파일 복사 완료: " + dst);

        UnzipDownloadFile(onCompleted);
    }

    IEnumerator DownloadJson()
    {
        // Shared by both halves and the download callbacks: a DownloadFile that reports false sets
        // it false, which sends the step down its failure path.
        bool IsPatchOk = true;
        string jsonText;
        using (UnityWebRequest request = UnityWebRequest.Get(dbInfoUrl))
        {
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("dbJSON 다운로드 실패: " + request.error);
                ModelManager.Instance.IsNetwork.Set(false);
                UIManager.Instance.InitUsb();
                yield break;
            }

            jsonText = request.downloadHandler.text;
            Debug.Log("받은db JSON: " + jsonText);

            VersionInfo webVersionInfoDB = JsonUtility.FromJson<VersionInfo>(jsonText);
            var localVersionInfoDB = ModelManager.Instance.LocalVersionInfoDB.Get();
            // An update is needed when the server's version number is higher or its file URL
            // differs, so a changed URL alone triggers a download even at the same version.
            bool IsUpdateNeedDB = VersionInfo.GetVersion(webVersionInfoDB.current_version) > (VersionInfo.GetVersion(localVersionInfoDB.current_version)) || localVersionInfoDB.file_url != webVersionInfoDB.file_url;
            if (IsUpdateNeedDB)
            {
                Debug.Log("새로운 버전이 있습니다. 업데이트 필요.");
                yield return StartCoroutine(DownloadFile(webVersionInfoDB.file_url, webVersionInfoDB.file_name, "*.db", (ret) =>
                {
                    if (!ret)
                    {
                        IsPatchOk = false;
                    }
                }));
            }
            if (IsPatchOk)
            {
                // The model takes the server entry even when nothing was downloaded, but
                // db_info.json is rewritten only after a download.
                ModelManager.Instance.LocalVersionInfoDB.Set(webVersionInfoDB);
                if (IsUpdateNeedDB)
                {
                    FileUtil.writeStringToFile(jsonText, "db_info.json");
                }

            }
            else
            {
                ModelManager.Instance.IsNetwork.Set(false);
                Debug.LogError("파일 다운로드 실패");
                UIManager.Instance.InitUsb();
                yield break;
            }
        }

        // Reached only when the database step succeeded, so IsPatchOk is still true here.
        using (UnityWebRequest request = UnityWebRequest.Get(fwInfoUrl))
        {
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("JSON 다운로드 실패: " + request.error);
                ModelManager.Instance.IsNetwork.Set(false);
                UIManager.Instance.InitUsb();
                yield break;
            }

            jsonText = request.downloadHandler.text;
            Debug.Log("받은 JSON: " + jsonText);
            Root webVersion = JsonUtility.FromJson<Root>(jsonText);
            var localVersion = ModelManager.Instance.LocalVersion.Get();
            // Image and firmware are judged independently; when both need updating, they download
            // one after another, and either failing fails the whole step.
            bool IsUpdateNeedIMG = VersionInfo.GetVersion(webVersion.image.current_version) > (VersionInfo.GetVersion(localVersion.image.current_version)) || webVersion.image.file_url != localVersion.image.file_url;
            bool IsUpdateNeedFW = VersionInfo.GetVersion(webVersion.firmware.current_version) > (VersionInfo.GetVersion(localVersion.firmware.current_version)) || webVersion.firmware.file_url != localVersion.firmware.file_url;

            if (IsUpdateNeedIMG)
            {
                Debug.Log("새로운 버전이 있습니다. 업데이트 필요.");
                yield return StartCoroutine(DownloadFile(webVersion.image.file_url, webVersion.image.file_name, "*.img", (ret) =>
                {
                    if (!ret)
                    {
                        IsPatchOk = false;
                    }
                }));
            }
            if (IsUpdateNeedFW)
            {
                yield return StartCoroutine(DownloadFile(webVersion.firmware.file_url, webVersion.firmware.file_name, "*.fw", (ret) =>
                {
                    if (!ret)
                    {
                        IsPatchOk = false;
                    }
                }));
            }

            if (IsPatchOk)
            {
                // IsNetwork becomes true only here, after both info requests and every needed
                // download succeeded.
                ModelManager.Instance.IsNetwork.Set(true);
                ModelManager.Instance.LocalVersion.Set(webVersion);
                if (IsUpdateNeedIMG | IsUpdateNeedFW)
                {
                    FileUtil.writeStringToFile(jsonText, "fw_info.json");
                }
                UIManager.Instance.InitUsb();
            }
            else
            {
                ModelManager.Instance.IsNetwork.Set(false);
                Debug.LogError("파일 다운로드 실패");
                UIManager.Instance.InitUsb();
                yield break;
            }
        }
    }

    IEnumerator DownloadFile(string fileUrl, string targetFile, string ext, UnityAction<bool> onCompleted)
    {
        // Rejects names such as "../x" that resolve outside the patch folder before any request is
        // made.
        if (!IsInsideFolder(FileUtil.GetPath("patch"), FileUtil.GetPath("patch/" + targetFile)))
        {
            Debug.LogError("잘못된 파일 이름: " + targetFile);
            onCompleted.Invoke(false);
            yield break;
        }
        using (UnityWebRequest www = UnityWebRequest.Get(fileUrl))
        {
            www.downloadHandler = new DownloadHandlerBuffer();

            // The request is not yielded on; the loop below polls it each frame to publish
            // progress.
            www.SendWebRequest();
         
            // 진행률 계속 확인
            while (!www.isDone)
            {
                // Progress is scaled to thousandths: a downloadProgress of 0.375 becomes 375 of
                // 1000.
                ModelManager.Instance.ProgressData.Set(new ProgressData { Progress = (int)(www.downloadProgress * 1000), TotalProgress = 1000, PatchData = "Version Checking" });
                yield return null; // 매 프레임 대기
            }

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("ZIP 다운로드 실패: " + www.error);
                onCompleted.Invoke(false);
                yield break;
            }

            // The old file goes only once the new one has arrived.
            foreach (var item in Directory.GetFiles(FileUtil.GetPath("patch"), ext, SearchOption.TopDirectoryOnly))
            {
                // The ext pattern, such as "*.img", removes every top-level file of that kind, not
                // only one with targetFile's name.
                File.Delete(item);
                Debug.Log("Deleted: " + item);
            }
            FileUtil.WriteAllBytes(www.downloadHandler.data, "patch/" + targetFile);
        }
    }
    private static bool IsInsideFolder(string baseDir, string path)
    {
        try
        {
            // The trailing separator keeps a sibling such as "patch2" from passing a prefix test
            // against "patch"; a path GetFullPath cannot resolve counts as outside.
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs synchronously: it replaces the patch folder's whole contents with the zip's, and
    /// removes temp.zip whether or not extraction worked.
    /// </summary>
    void UnzipDownloadFile(UnityAction<bool> onCompleted)
    {
        string extractPath = FileUtil.GetPath("patch"); // 원하는 경로
        Debug.Log("ZIP path: " + extractPath);

        if (Directory.Exists(extractPath))
        {
            // Emptying the folder first matters because ExtractToDirectory throws when a file it
            // would write already exists.
            Directory.Delete(extractPath, true);
        }
        Directory.CreateDirectory(extractPath);

        try
        {
            ZipFile.ExtractToDirectory(FileUtil.GetPath("temp.zip"), extractPath);
            Debug.Log("압축 해제 완료: " + extractPath);
        }
        catch (System.Exception e)
        {
            Debug.LogError("압축 해제 실패: " + e.Message);
            if (File.Exists(FileUtil.GetPath("temp.zip"))) File.Delete(FileUtil.GetPath("temp.zip"));
            onCompleted.Invoke(false);
            return;
        }
        if (File.Exists(FileUtil.GetPath("temp.zip"))) File.Delete(FileUtil.GetPath("temp.zip"));
        onCompleted.Invoke(true);
    }
}
