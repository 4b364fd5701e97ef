/*
 * Obtains single sign-on credentials by running a bundled sso.exe with the configured SSO server
 * URL as its argument and parsing the JSON it prints to standard output.
 */
namespace services {
    using Debug=UnityEngine.Debug;
    using System;
    using System.Text;
    using System.IO;
    using UnityEngine;

	public static class SSO {
        public static bool Auth(out string name, out string sign)
        {
            name = null;
            sign = null;
            string url = aux.Singleton<SettingsService>.Instance.CurrentSettings.ServerSSOUrl;
            
            try {
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                // A Windows player looks for the helper under the data folder; other platforms use
                // a fixed relative path.
                string exe_path = Application.platform == RuntimePlatform.WindowsPlayer ? System.IO.Path.Combine(Application.dataPath, "plugins/sso.exe") : "assets/plugins/x86/sso.exe";
                System.Diagnostics.ProcessStartInfo startInfo
                    = new System.Diagnostics.ProcessStartInfo(exe_path, url);
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
                proc.StartInfo = startInfo;
                proc.Start();
                string output = null;
                using (StreamReader reader = proc.StandardOutput)
                {
                    // ReadToEnd blocks until the helper closes its standard output, so Auth waits
                    // for the helper.
                    output = reader.ReadToEnd();
                }
                
                var o = LitJson.JsonMapper.ToObject(output);
                // Both keys must be present; on a missing sign, false is returned with name
                // already set.
                if (! o.TryGetValue("name", out name))
                    return false;
                if (! o.TryGetValue("sign", out sign))
                    return false;
                // sign arrives Base64-encoded and is returned as the UTF-8 text it decodes to;
                // malformed Base64 throws and ends in the catch below.
                sign = Encoding.UTF8.GetString(Convert.FromBase64String(sign));

                Debug.Log(String.Format("SSO.Auth: name: {0}", name));
            
                return true;
            } catch (Exception e) {
                // Any failure, from starting the process to parsing, is logged and reported as
                // false.
                Debug.Log(String.Format("SSO.Auth: {0}", e.ToString()));
                return false;
            }
        }
	}
}
