using UnityEngine;
using System;

namespace GaldaLix.Client {
  /// <summary>
  /// The game's face toward its players: its name, where its art lives and where its old
  /// names are migrated from. The namespaces keep their longer names - the release is the only
  /// thing that ever changed.
  /// </summary>
  public static class Branding {
    /// <summary>Title, window and display name.</summary>
    public const string Name = "RaidLand";

    public const string Title = "RAIDLAND";

    public static Texture2D Logo {
      get {
        if (!_looked) { _looked = true; _logo = Resources.Load<Texture2D>("Branding/logo"); }
        return _logo;
      }
    }
    private static Texture2D _logo;
    private static bool _looked;

    /// <summary>The logo's width over its height; the lockup keeps its own shape wherever it is drawn.</summary>
    public static float LogoAspect {
      get { return Logo != null ? (float)Logo.width / Mathf.Max(1, Logo.height) : 4f; }
    }

    /// <summary>
    /// Draw the lockup into <paramref name="r"/>: the logo itself where it exists, and the
    /// wordmark the caller would have drawn itself where it does not. One call in every place
    /// that used to print the name, so the art cannot drift out of those places by accident.
    /// </summary>
    public static void DrawLogo(Rect r, Action<Rect> fallback) {
      if (Logo != null) { GUI.DrawTexture(r, Logo, ScaleMode.ScaleToFit, true); return; }
      fallback(r);
    }

    /// <summary>
    /// Copy an install's own settings into its new name, once.
    ///
    /// Two earlier names each kept a PlayerPrefs store and a persistent folder: Raidex, then
    /// GaldaLix. Treated as a one-shot: losing a preference can never matter, and a failure
    /// here must never be able to stop the game opening. Values are copied only where the new
    /// name has none, so the settings it has already saved itself win.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void MigrateSettings() {
      try {
        if (UnityEngine.PlayerPrefs.GetInt(MigratedKey, 0) != 0) return;
        UnityEngine.PlayerPrefs.SetInt(MigratedKey, 1);

        // Reflection keeps this off Microsoft.Win32 at compile time, so one script compiles
        // the same way on every platform.
        Type registry = Type.GetType("Microsoft.Win32.Registry, mscorlib");
        object current = registry == null ? null : registry.GetField("CurrentUser")?.GetValue(null);
        if (current == null) { UnityEngine.PlayerPrefs.Save(); return; }
        Type keyType = current.GetType();
        System.Reflection.MethodInfo open = keyType.GetMethod("OpenSubKey", new[] { typeof(string) });
        int moved = 0;
        foreach (string old in OldProducts) {
          if (old == UnityEngine.Application.productName) continue;
          object key = open?.Invoke(current, new object[] { "Software\\" + UnityEngine.Application.companyName + "\\" + old });
          if (key == null) continue;
          string[] names = (string[])keyType.GetMethod("GetValueNames").Invoke(key, null);
          System.Reflection.MethodInfo getValue = keyType.GetMethod("GetValue", new[] { typeof(string) });
          foreach (string stored in names) {
            int i = stored.LastIndexOf("_h", StringComparison.Ordinal);
            if (i <= 0) continue;
            string name = stored.Substring(0, i);
            if (!name.StartsWith("cinder.", StringComparison.Ordinal)) continue;   // only our settings
            if (UnityEngine.PlayerPrefs.HasKey(name)) continue;                    // the new name's own data wins
            object v = getValue.Invoke(key, new object[] { stored });
            byte[] text = v as byte[];
            // Strings are stored as NUL-terminated UTF-8 binary, ints as DWORDs and floats as
            // doubles; values of any other type are skipped.
            if (text != null) { UnityEngine.PlayerPrefs.SetString(name, System.Text.Encoding.UTF8.GetString(text).TrimEnd('\0')); moved++; }
            else if (v is int) { UnityEngine.PlayerPrefs.SetInt(name, (int)v); moved++; }
            else if (v is long lo) { UnityEngine.PlayerPrefs.SetFloat(name, (float)BitConverter.Int64BitsToDouble(lo)); moved++; }
          }
          keyType.GetMethod("Close")?.Invoke(key, null);
        }
        UnityEngine.PlayerPrefs.Save();

        // The hand-pose calibration, HandPoses.json, lives in the old persistent folder, which
        // is a sibling of this one, so it can be located from here.
        string here = UnityEngine.Application.persistentDataPath;
        string parent = System.IO.Path.GetDirectoryName(here);
        foreach (string old in OldProducts) {
          string src = System.IO.Path.Combine(parent, old, "HandPoses.json");
          string dst = System.IO.Path.Combine(here, "HandPoses.json");
          if (old != UnityEngine.Application.productName && System.IO.File.Exists(src) && !System.IO.File.Exists(dst)) {
            System.IO.Directory.CreateDirectory(here);
            System.IO.File.Copy(src, dst);
          }
        }

        UnityEngine.Debug.Log("RaidLand: " + moved + " settings copied from the earlier names");
      } catch (Exception e) {
        UnityEngine.Debug.LogWarning("RaidLand: settings migration failed: " + e.Message);
      }
    }

    private const string MigratedKey = "raidland.migrated";
    /// <summary>Every earlier name this install may have carried, oldest first.</summary>
    private static readonly string[] OldProducts = { "Raidex", "GaldaLix" };
  }
}
