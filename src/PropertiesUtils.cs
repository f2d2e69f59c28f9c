/*
 * Keeps the app's settings as key=value lines in app.properties in the user profile folder, shared
 * through one lazily created instance. Instance() reads the file on first use, creating it empty
 * if it is missing. After that the typed properties change only in memory until Save() writes them
 * back. Setting Info also fills in SignerType and DllFilePath. TokenPin is never read from or
 * written to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Swan;

namespace NorleBex {
    public class PropertiesUtils {

        private static PropertiesUtils _instance;

        private int port = 7994;
        private bool silentSign = true;
        private string filePath;
        private Dictionary<string, string> properties;
        private string tokenPin;
        private String dllFilePath;
        private String signerType;
        private IssuerInfo info;

        public static PropertiesUtils Instance() {
            if (_instance != null)
                return _instance;

            _instance = new PropertiesUtils();
            _instance.properties = new Dictionary<string, string>();
            _instance.LoadAndCreatePropertiesFileIfNeeded();
            return _instance;
        }

        public void LoadAndCreatePropertiesFileIfNeeded() {
            string propertiesFilePath = AppPropertiesFile();
            if (!File.Exists(propertiesFilePath))
                File.Create(propertiesFilePath).Dispose();

            properties = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(propertiesFilePath)) {
                // The split is capped at two parts, so "a=b=c" gives key "a" and value "b=c".
                // Lines without '=' are skipped, and a key that appears again overwrites the
                // earlier one.
                string[] pair = line.Split(new[] { '=' }, 2);
                if (pair.Length == 2)
                    properties[pair[0]] = pair[1];
            }

            // Missing keys fall back to the defaults. A value that is not a valid int or bool
            // makes Parse throw, and the error escapes from Instance().
            Port = Int32.Parse(FindOrDefault("port", "7994"));
            SilentSign = Boolean.Parse(FindOrDefault("silentSign", "true"));
            dllFilePath = FindOrDefault("dllFilePath", "");
            signerType = FindOrDefault("signerType", "");
        }

        private string FindOrDefault(String key, String defaultValue) {
            if (properties.ContainsKey(key))
                return properties[key];
            else
                return defaultValue;
        }

        public void Save() {
            properties["port"] = Port.ToString();
            properties["silentSign"] = SilentSign.ToString();
            properties["dllFilePath"] = DllFilePath;
            properties["signerType"] = SignerType;

            String propertiesPath = AppPropertiesFile();
            if (!File.Exists(propertiesPath))
                File.Create(propertiesPath).Dispose();

            // The file is overwritten. Unknown keys read from it are written back unchanged.
            StreamWriter sw = new StreamWriter(propertiesPath);
            foreach (String key in properties.Keys) {
                // Empty or whitespace values are not written, so an empty DllFilePath is dropped
                // and later loads as the "" default.
                if(!String.IsNullOrWhiteSpace(properties[key]))
                    sw.WriteLine($"{key}={properties[key]}");
            }
            sw.Close();
        }

        private String AppPropertiesFile() {
            return (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/app.properties").ReplaceAll(@"\", '/');
        }

        public int Port {
            get => port;
            set => port = value;
        }

        public bool SilentSign {
            get => silentSign;
            set => silentSign = value;
        }

        public string TokenPin {
            get => tokenPin;
            set => tokenPin = value;
        }

        public string DllFilePath {
            get => dllFilePath;
            set => dllFilePath = value;
        }

        public string SignerType {
            get => signerType;
            set => signerType = value;
        }

        public IssuerInfo Info {
            get => info;
            // value must not be null, because value.Issuer is read. When DllFilePath returns null,
            // the previous path is kept.
            set {
                info = value;
                signerType = value.Issuer;
                dllFilePath = IssuerInfo.DllFilePath(value) ?? dllFilePath;
            }
        }
    }
}
