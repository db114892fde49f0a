/*
 * A share-backed drive with an id, a lock flag and a writable persisted-enabled flag.
 */
namespace MELRAVAN.Feature.Unas;

internal interface IMountableDrive
{
    string Id { get; }

    string ShareName { get; }

    bool Locked { get; }

    bool PersistedEnabled { get; set; }
}
