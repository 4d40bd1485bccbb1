/*
 * Judges the service's data folder from its type, owner and access list, then maps that judgement
 * to what is done with the folder. Judge produces a DataFolderState. MayAdopt, AfterMovingAside
 * and Usable decide from that state whether the folder is used, taken over, kept or deleted after
 * being moved aside. Describe and NotUsable give the texts shown for it.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaraTra;

/// <summary>
/// What makes the service's data folder safe to use, and what to do with one
/// that isn't. Kept apart from the Windows permission calls themselves: the
/// tests are this, not the machine.
/// </summary>
internal static class DataFolderRules
{
    /// <summary>The accounts allowed to own and have access to the folder.</summary>
    public const string SystemSid = "S-1-5-18";
    /// <summary>
    /// These are the well-known SIDs of LocalSystem and the built-in Administrators group, and they
    /// are the only two values OwnerAcceptable accepts.
    /// </summary>
    public const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>Whose ownership doesn't disqualify it</summary>
    public static bool OwnerAcceptable(string sid) => sid is SystemSid or AdministratorsSid;

    /// <summary>What the folder is: a link is judged before its owner or permissions</summary>
    public static DataFolderState Judge(bool isDirectory, bool isLink,
        string ownerSid, bool daclProtected,
        IReadOnlyCollection<string> allowed, bool ownerIsAdministrator = false)
    {
        // A link counts as NotAFolder even when it points at a folder, so its target's owner and
        // permissions never come into the judgement.
        if (isLink || !isDirectory) { return DataFolderState.NotAFolder; }
        // Locked needs a protected DACL, which takes no inherited entries, and every allowed SID
        // to be SYSTEM or Administrators. An empty allowed list passes All.
        var locked = daclProtected && allowed is not null && allowed.All(OwnerAcceptable);
        if (!OwnerAcceptable(ownerSid))
        {
            // Example: an owner that is a single administrator's own SID gives
            // OwnedByAnAdministrator when access is locked, which MayAdopt takes over, and
            // OpenToOthers when others are allowed. Any other unacceptable owner is ForeignOwner
            // whatever the access.
            return ownerIsAdministrator
                ? (locked ? DataFolderState.OwnedByAnAdministrator : DataFolderState.OpenToOthers)
                : DataFolderState.ForeignOwner;
        }
        // Only Ours counts as Usable, and it is the only state whose old folder is deleted in full
        // after being moved aside.
        return locked ? DataFolderState.Ours : DataFolderState.OpenToOthers;
    }

    /// <summary>Whether the folder can be taken over as it is instead of being moved aside</summary>
    public static bool MayAdopt(DataFolderState state) => state == DataFolderState.OwnedByAnAdministrator;

    /// <summary>What's done with the folder moved aside of the new one</summary>
    public static OldDataFolder AfterMovingAside(DataFolderState was) => was switch
    {
        DataFolderState.Ours => OldDataFolder.DeleteAll,
        DataFolderState.NotAFolder => OldDataFolder.DeleteItself,
        _ => OldDataFolder.Keep,
    };

    /// <summary>Whether the data in the folder can be trusted</summary>
    public static bool Usable(DataFolderState state) => state == DataFolderState.Ours;

    /// <summary>What's said when the folder isn't usable</summary>
    public static string NotUsable =>
        "Its settings folder (" + ServicePaths.DataFolder + ") isn't protected as it should be, " +
        "so it isn't used. In QuaraTra's Settings, click \"Repair the lock-screen service…\".";

    /// <summary>What the settings page shows next to that folder</summary>
    public static string Describe(DataFolderState state) => state switch
    {
        DataFolderState.Missing => "missing",
        DataFolderState.Ours => "protected (SYSTEM and administrators only)",
        DataFolderState.NotAFolder => "a link or a file, not a folder: not used",
        DataFolderState.ForeignOwner => "owned by someone else: not used",
        DataFolderState.OwnedByAnAdministrator => "owned by an administrator, not Administrators: an update or removal gives it to them",
        DataFolderState.OpenToOthers => "others than administrators may change it: not used",
        _ => "can't be checked (run as administrator to see it)",
    };
}
