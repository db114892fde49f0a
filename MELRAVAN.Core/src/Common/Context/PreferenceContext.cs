using System;
using System.IO;

using Newtonsoft.Json;

using Identity.Net.Json;

using MELRAVAN.Common.Persistence;
using MELRAVAN.Common.Security;

namespace MELRAVAN.Common.Context
{
  /// <summary>
  /// for normal data preference, e.g. batch export theme
  /// </summary>
  public class PreferenceContext
  {
    /// <summary>
    /// Shared mutable preference state. RestoreNormalData replaces this reference outright, so
    /// callers should read it again rather than cache it.
    /// </summary>
    public static NormalData NormalData { get; set; } = new NormalData();

    private static readonly System.Threading.ReaderWriterLockSlim ReadWriteDataLock = new System.Threading.ReaderWriterLockSlim();

    /// <summary>
    /// Records the user's per-workspace VPN-site choice in NormalData and saves it only when the value
    /// actually changed.
    /// </summary>
    public static void PersistSelectedVpn(string workspaceId, string vpnSiteId)
    {
      if (!VpnSiteSelection.TryStage(NormalData, workspaceId, vpnSiteId))
      {
        return;
      }

      Logger.Info($"persist selected vpn: workspace={workspaceId} site={vpnSiteId}", Logger.Tag.VPN);
      // Reached only after TryStage reported a real change, so picking the same site again never
      // rewrites normal.dat.
      SaveNormalData();
    }

    public static void SaveNormalData()
    {
      // The save runs on a pool thread and the caller returns at once. Two quick saves are
      // serialized by the write lock, but they can finish in either order.
      System.Threading.Tasks.Task.Run(() =>
      {
        ReadWriteDataLock.EnterWriteLock();
        try
        {
          // The snapshot is taken under the write lock, so it reflects NormalData at the moment
          // the task runs, not when SaveNormalData was called.
          string jsonContent = JsonConvert.SerializeObject(NormalData);
          string cacheDir = FileHelper.GetCachePath();
          if (!Directory.Exists(cacheDir))
          {
            Directory.CreateDirectory(cacheDir);
          }
          byte[] encryptData = Protector.EncryptDataToBytes(jsonContent);
          // A null result means encryption failed. Returning here leaves the previous file
          // untouched, so a bad run never writes an empty file over it.
          if (encryptData == null)
          {
            Logger.Error($"save normal dat error: Protect() failed, keeping existing normal.dat", Logger.Tag.DEFAULT);
            return;
          }
          AtomicFile.WriteAllBytes(Path.Combine(cacheDir, "normal.dat"), encryptData);
        }
        catch (Exception ex)
        {
          Logger.Error("save normal dat error: ", ex, Logger.Tag.DEFAULT);
        }
        finally
        {
          ReadWriteDataLock.ExitWriteLock();
        }
      });
    }

    public static void RestoreNormalData()
    {
      string filePath = Path.Combine(FileHelper.GetCachePath(), "normal.dat");
      if (!File.Exists(filePath))
      {
        return;
      }

      Logger.Info("restore normal dat", Logger.Tag.DEFAULT);
      bool weakProtected = false;
      try
      {
        // The lock is taken inside the try while the finally always releases it. If EnterReadLock
        // itself threw, ExitReadLock would then throw as well.
        ReadWriteDataLock.EnterReadLock();
        var protectedBytes = File.ReadAllBytes(filePath);
        NormalData tempNormalData = Protector.DecryptData(protectedBytes, out ProtectionTier tier).DeserializeObject<NormalData>();
        // A null or failed decode keeps the in-memory defaults, and the file is not rewritten.
        if (tempNormalData != null)
        {
          NormalData = tempNormalData;
          weakProtected = tier != ProtectionTier.Modern;
        }
      }
      catch (Exception ex)
      {
        Logger.Error("restore normal dat error: ", ex, Logger.Tag.DEFAULT);
      }
      finally
      {
        ReadWriteDataLock.ExitReadLock();
      }

      // A file decrypted through a weaker fallback is rewritten under the modern scheme. The write lock is
      // taken only after the read lock has been released, so the locks are never nested.
      if (weakProtected)
      {
        Logger.Warn("normal.dat decrypted via a legacy/weak fallback - re-encrypting under the modern scheme", Logger.Tag.DEFAULT);
        SaveNormalData();
      }
    }
  }
}
