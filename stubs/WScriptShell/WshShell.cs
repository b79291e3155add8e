// Stand-in for the Windows Script Host shell (COM class "WScript.Shell"), which does not exist
// off Windows. Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell") finds this class by
// its ProgId under Mono. CreateShortcut hands back a proxy that the installer casts to
// IWshRuntimeLibrary.IWshShortcut; its Save writes a small text file at the shortcut's path with
// the target, description and working folder, one "Name=value" line each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace RangerInstaller.Stubs
{
    [ProgId("WScript.Shell")]
    public class WshShell
    {
        public object CreateShortcut(string path)
        {
            return new ShortcutProxy(path).GetTransparentProxy();
        }

        private class ShortcutProxy : RealProxy, IRemotingTypeInfo
        {
            private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

            public ShortcutProxy(string path) : base(typeof(MarshalByRefObject))
            {
                _properties["FullName"] = path;
            }

            public string TypeName { get; set; } = "IWshRuntimeLibrary.IWshShortcut";

            public bool CanCastTo(Type fromType, object o)
            {
                return fromType.FullName == "IWshRuntimeLibrary.IWshShortcut";
            }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                if (call.MethodName.StartsWith("set_"))
                    _properties[call.MethodName.Substring(4)] = (string)call.InArgs[0];
                else if (call.MethodName == "Save")
                    Save();
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }

            private void Save()
            {
                var lines = new List<string>();
                foreach (var name in new[] { "TargetPath", "Description", "WorkingDirectory" })
                {
                    _properties.TryGetValue(name, out var value);
                    lines.Add(name + "=" + value);
                }
                File.WriteAllLines(_properties["FullName"], lines);
            }
        }
    }
}
