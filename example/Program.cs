// The host's part of Windows Installer, in short: builds a Session from PROPERTY=value arguments as
// msiexec takes them, calls the custom action of that name and prints its result.
// Example.exe ACTION [PROPERTY=value ...]
using lanleRa.Installer.Custom;
using Microsoft.Deployment.WindowsInstaller;
using System;

namespace Example
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var session = new Session();
            for (var i = 1; i < args.Length; i++)
            {
                var split = args[i].IndexOf('=');
                session[args[i].Substring(0, split)] = args[i].Substring(split + 1);
            }
            // As with msiexec's ADDLOCAL, each feature named is requested as Local.
            foreach (var feature in session["ADDLOCAL"].Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries))
            {
                session.Features.Add(new FeatureInfo(feature, InstallState.Local));
            }

            var action = typeof(CustomActions).GetMethod(args[0]);
            if (action == null || !action.IsStatic || !action.IsDefined(typeof(CustomActionAttribute), false))
            {
                Console.WriteLine($"No custom action {args[0]}");
                return 2;
            }
            var result = (ActionResult) action.Invoke(null, new object[] {session});
            Console.WriteLine(result);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
