/*
 * Keeps credential contexts per standard id in two maps. PreContexts holds the previous contexts,
 * filled by SavePreContext or loaded from the encrypted uid1.dat. CurContexts holds the current
 * ones. Both maps store deep copies, so later edits to a caller's object do not reach them. Each
 * SaveCurContext schedules OnResourceCheck on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Newtonsoft.Json;

using MELRAVAN.Common.Security;

namespace MELRAVAN.Common.Context
{
  /// <summary>
  /// for storage the resource context temporary
  /// </summary>
  internal class ResourceContext
  {
    private static readonly System.Threading.ReaderWriterLockSlim ReadWriteDataLock = new System.Threading.ReaderWriterLockSlim();

    public static Dictionary<string, DataContext> PreContexts { get; private set; } = new Dictionary<string, DataContext>();

    public static Dictionary<string, DataContext> CurContexts { get; private set; } = new Dictionary<string, DataContext>();

    public static Action<string> OnResourceCheck;

    public static void SavePreContext(string standardId, DataContext context)
    {
      PreContexts[standardId] = context.DeepCopy();
    }

    public static void ClearPreContextPrivateKeys(string standardId)
    {
      if (!PreContexts.TryGetValue(standardId, out DataContext? preContext))
      {
        return;
      }
      // Edits the stored copy in place; an unknown id does nothing.
      preContext.CryptoPrivateKeys = null;
    }

    public static void SaveCurContext(string standardId, DataContext? context)
    {
      if (context != null)
      {
        Platform.PlatformServices.CredentialCrypto?.CheckIfCredUnavailable(standardId);
      }
      // A null context still creates or overwrites the entry, so the key stays present with a null
      // value, and no credential check runs for it.
      CurContexts[standardId] = context?.DeepCopy();
      // Fire-and-forget: the handler runs later on the thread pool, and nothing observes its
      // exceptions.
      _ = Task.Run(() =>
      {
        OnResourceCheck?.Invoke(standardId);
      });
    }

    public static void RestoreData()
    {
      string filePath = Path.Combine(FileHelper.GetCachePath(), "uid1.dat");
      if (!File.Exists(filePath))
      {
        return;
      }

      Logger.Info("restore previous credential cache", Logger.Tag.DEFAULT);
      ReadWriteDataLock.EnterReadLock();
      try
      {
        var protectedBytes = File.ReadAllBytes(filePath);
        // The decrypted dictionary replaces PreContexts only when it parses; on failure the error
        // is logged and the existing map is kept.
        Dictionary<string, DataContext>? dict = DataContext.ToDict(Protector.DecryptData(protectedBytes));
        if (dict != null)
        {
          PreContexts = dict;
        }
      }
      catch (Exception ex)
      {
        Logger.Error("restore ui dat: ", ex, Logger.Tag.DEFAULT);
      }
      ReadWriteDataLock.ExitReadLock();
    }
  }
}
