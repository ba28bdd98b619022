// Stand-in for Windows Installer's custom-action interface (msiexec and msi.dll), which does not
// run here: only the members that CustomActions uses, so that a host program can hand it a Session.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CustomActionAttribute : Attribute
    {
    }

    public enum ActionResult
    {
        Success,
        Failure
    }

    public enum InstallState
    {
        Local
    }

    public class FeatureInfo
    {
        public FeatureInfo(string name, InstallState requestState)
        {
            Name = name;
            RequestState = requestState;
        }

        public string Name { get; }

        public InstallState RequestState { get; }
    }

    public class Session
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        /// <summary>
        /// The features the host was asked to change, with the state each is requested in.
        /// </summary>
        public List<FeatureInfo> Features { get; } = new List<FeatureInfo>();

        /// <summary>
        /// A property never set reads as an empty string, as in Windows Installer.
        /// </summary>
        public string this[string property]
        {
            get { return _properties.TryGetValue(property, out var value) ? value : string.Empty; }
            set { _properties[property] = value; }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
