using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;
using RangerInstaller.Installer.Tools;

namespace RangerInstaller.Installer
{
    /// <summary>
    /// File moves and deletions that can only happen at the next system start, kept in order.
    /// Commit hands them to Windows the way MoveFileEx with MOVEFILE_DELAY_UNTIL_REBOOT records
    /// them: pairs of source and destination ("" to delete) in PendingFileRenameOperations.
    /// </summary>
    [DataContract]
    public class RebootActions
    {
        private static readonly string SessionManagerKeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        private static readonly string PendingFileRenameOperationsValueName = "PendingFileRenameOperations";

        [DataContract]
        private class RebootAction
        {
            [DataMember(Name = "source")]
            public string Source;

            /// <summary>
            /// Null when the source is to be deleted.
            /// </summary>
            [DataMember(Name = "destination")]
            public string Destination;
        }

        [DataMember(Name = "actions")]
        private List<RebootAction> _actions = new List<RebootAction>();

        public bool IsEmpty => _actions.Count == 0;

        public void ScheduleMove(string sourcePath, string destPath)
        {
            _actions.Add(new RebootAction { Source = Path.GetFullPath(sourcePath), Destination = Path.GetFullPath(destPath) });
        }

        public void ScheduleDeleteFileOrEmptyDir(string path)
        {
            _actions.Add(new RebootAction { Source = Path.GetFullPath(path) });
        }

        public void Save(Stream stream)
        {
            new DataContractJsonSerializer(typeof(RebootActions)).WriteObject(stream, this);
        }

        public static RebootActions Load(Stream stream)
        {
            return JsonTools.ReadFromStream<RebootActions>(stream);
        }

        /// <summary>
        /// Needs write access to HKEY_LOCAL_MACHINE, so the process must be elevated.
        /// </summary>
        public void Commit()
        {
            Logger.Log($"Committing {_actions.Count} actions for the next system start");
            using (var key = Registry.LocalMachine.CreateSubKey(SessionManagerKeyPath))
            {
                var operations = new List<string>(key.GetValue(PendingFileRenameOperationsValueName) as string[] ?? new string[0]);
                foreach (var action in _actions)
                {
                    operations.Add(@"\??\" + action.Source);
                    operations.Add(action.Destination == null ? "" : @"\??\" + action.Destination);
                }
                key.SetValue(PendingFileRenameOperationsValueName, operations.ToArray(), RegistryValueKind.MultiString);
            }
        }
    }
}
