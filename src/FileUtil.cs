/*
 * Reads and writes text and byte files, mostly under Application.persistentDataPath, and finds the
 * first file matching a search pattern in a folder there. Methods that take a file name resolve it
 * through pathForDocumentsFile, which also creates any missing parent folder. The FromPath
 * variants use the path exactly as given. Reading a missing file returns null instead of throwing,
 * and the pattern lookups log a warning and return null when the folder is absent.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

public static class FileUtil
{
    public static void WriteAllBytes(byte[] data, string filename)
    {
        // pathForDocumentsFile creates the parent folder first, so a name like "patch/a.bin" works
        // before that folder exists; File.WriteAllBytes then replaces any existing file.
        var path = pathForDocumentsFile(filename);
        Debug.Log("WriteAllBytes: " + path);
        File.WriteAllBytes(path, data);
    }

    public static void writeStringToFile(string str, string filename)
    {
        // FileMode.Create truncates an existing file, and WriteLine adds a line terminator, so
        // writing "abc" stores "abc" plus a newline, which readStringFromFile later returns as
        // part of the text.
        FileStream fileStream = new FileStream(pathForDocumentsFile(filename), FileMode.Create, FileAccess.Write);
        StreamWriter streamWriter = new StreamWriter(fileStream);
        streamWriter.WriteLine(str);
        streamWriter.Close();
        fileStream.Close();
    }

    public static void appendStringToFile(string str, string filename)
    {
        // FileMode.Append creates the file when it is missing, so each call adds one line to the
        // end.
        FileStream fileStream = new FileStream(pathForDocumentsFile(filename), FileMode.Append, FileAccess.Write);
        StreamWriter streamWriter = new StreamWriter(fileStream);
        streamWriter.WriteLine(str);
        streamWriter.Close();
        fileStream.Close();
    }

    public static void writeStringToFileFromPath(string str, string path)
    {
        // Unlike writeStringToFile, no folder is created here; if the folder is missing, the
        // FileStream constructor throws.
        FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write);
        StreamWriter streamWriter = new StreamWriter(fileStream);
        streamWriter.WriteLine(str);
        streamWriter.Close();
        fileStream.Close();
    }

    public static string readStringFromFile(string filename)
    {
        // Resolving the path creates the parent folder as a side effect, even though this method
        // only reads.
        var path = pathForDocumentsFile(filename);
        if (File.Exists(path))
        {
            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            StreamReader streamReader = new StreamReader(fileStream);
            string text = streamReader.ReadToEnd();
            streamReader.Close();
            fileStream.Close();
            return text;
        }

        return null;
    }

    public static byte[] readByteFromFile(string filename)
    {
        var path = pathForDocumentsFile(filename);
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }

        return null;
    }

    public static string readStringFromFileFromPath(string path)
    {
        if (File.Exists(path))
        {
            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            StreamReader streamReader = new StreamReader(fileStream);
            var content = streamReader.ReadToEnd();

            streamReader.Close();
            fileStream.Close();
            return content;
        }

        return null;
    }

    #region File Path 함수 모음

    public static string pathForDocumentsFile(string filename) //PC or Android 에 쓰기 가능한 경로 반환
    {
        // Path.Combine returns filename unchanged when it is already rooted, which lets
        // GetDataFileType pass the absolute paths from Directory.GetFiles straight into
        // readByteFromFile.
        var path = Path.Combine(Application.persistentDataPath, filename);
        var directoryPath = Path.GetDirectoryName(path);
        if (!Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        return Path.GetFullPath(path);
    }

    #endregion


    /// <summary>
    /// Resolves the same way as pathForDocumentsFile but creates no folder.
    /// </summary>
    public static string GetPath(string filename) // Get Path for file
    {
        return Path.GetFullPath(Path.Combine(Application.persistentDataPath, filename));
    }

    public static IEnumerator CoReadStreamingAsset(string fileName, UnityAction<string, string, string> onCompleted)
    {
        string path = Path.Combine(Application.streamingAssetsPath, fileName);
        path = Path.GetFullPath(path);

        // The read happens synchronously before the first yield, so onCompleted fires on the
        // coroutine's first step with either the text or an error message, never both, plus the
        // requested name.
        if (File.Exists(path))
        {
            string content = File.ReadAllText(path);
            onCompleted?.Invoke(content, null, fileName);
        }
        else
        {
            onCompleted?.Invoke(null, "File not found: " + path, fileName);
        }

        yield return null;
    }

    public static byte[] GetDataFileType(string path, string fileType)
    {
        string fullPath = GetPath(path);

        // fileType is a search pattern such as "*.db"; the method returns the bytes of the first
        // listed file that reads successfully.
        if (Directory.Exists(fullPath))
        {
            string[] files = Directory.GetFiles(fullPath, fileType);
            foreach (string file in files)
            {
                byte[] data = readByteFromFile(file);
                if (data != null)
                {
                    return data;
                }
            }
        }
        else
        {
            Debug.LogWarning("Folder not found: " + fullPath);
        }

        return null;
    }

    public static string GetPathFileType(string path, string fileType)
    {
        string fullPath = GetPath(path);

        if (Directory.Exists(fullPath))
        {
            string[] files = Directory.GetFiles(fullPath, fileType);
            foreach (string file in files)
            {
                // Returns whichever match Directory.GetFiles lists first; an existing folder with
                // no match also ends in null.
                return file;
            }
        }
        else
        {
            Debug.LogWarning("Folder not found: " + fullPath);
        }

        return null;
    }
}
