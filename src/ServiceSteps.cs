/*
 * Declares what can be found where the data folder belongs, what to do with an old data folder,
 * the steps that installation, upgrade and removal are made of, and the interface that carries out
 * or reverses one planned step.
 */
using System.Security.AccessControl;

namespace QuaraTra;

/// What was found at the data folder's place.
enum DataFolderState
{
    Missing,
    Ours,
    NotAFolder,
    ForeignOwner,
    OwnedByAnAdministrator,
    OpenToOthers,
    Unreadable,
}

/// What to do with a data folder left by an earlier installation.
enum OldDataFolder
{
    DeleteAll,
    DeleteItself,
    Keep,
}

/// The steps an installation, upgrade or removal is made of.
enum ServiceStep
{
    CopyExe,
    KeepProgram,
    CreateDataFolder,
    WriteHostSettings,
    CreateService,
    SetSasPolicy,
    AddFirewallRule,
    StartService,
    CheckDataFolder,
    StopService,
    ReplaceExe,
    DeleteService,
    RestoreSasPolicy,
    RemoveFirewallRule,
    ExportHostSettings,
    DeleteDataFolder,
    DeleteProgramFolder,
    ConfigureService,
}

/// Carries out planned steps on the computer.
interface IServiceSystem
{
    void Do(PlannedStep step);
    void Undo(PlannedStep step);
}
