// Stand-ins for the platform's texts, images, logging and configuration tool interfaces. The
// platform's strings are not here: a text is neutral, made from its id, and takes the format
// arguments that its callers pass. Not the platform's code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Lantedor.Sentinel.Common.Enumerations;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;

namespace Lantedor.Sentinel.Resources
{
    public static class Constants
    {
        public const int AgentServer_ROLE_STOPPED = 9001;
        public const int RESTAPI_CREATE_STOP = 9002;
        public const int RESTAPI_CREATE_SUCCESS = 9003;
        public const int RESTAPI_CREATE_PLUGIN_LOST = 9004;
        public const int DATABASE_STATE_BACKING_UP = 9010;
        public const int DATABASE_STATE_CLEANING_UP = 9011;
        public const int DATABASE_STATE_CREATING = 9012;
        public const int DATABASE_STATE_DROPING = 9013;
        public const int DATABASE_STATE_RESTORING = 9014;
        public const int DATABASE_STATE_STARTING = 9015;
        public const int DATABASE_STATE_UPGRADING = 9016;
        public const int DATABASE_STATE_WAITING_FOR_UPGRADE = 9017;
        public const int DATABASE_STATE_NO_CONNECTION = 9018;
        public const int DATABASE_STATE_RESOLVING_CONFLICTS = 9019;
    }

    /// <summary>Text ids that the configuration page's script may ask for; the stand-in knows none.</summary>
    public static class RE
    {
        public static class L
        {
            public static class S
            {
            }
        }

        public static class T
        {
            public static class S
            {
            }
        }
    }

    public static class TLanguage
    {
        private static readonly Dictionary<int, int> s_formatArguments = new()
        {
            [Constants.RESTAPI_CREATE_STOP] = 1,
            [Constants.RESTAPI_CREATE_SUCCESS] = 1,
            [Constants.RESTAPI_CREATE_PLUGIN_LOST] = 1,
            [Constants.DATABASE_STATE_NO_CONNECTION] = 2,
            [Constants.DATABASE_STATE_RESOLVING_CONFLICTS] = 1,
        };

        public static CultureInfo CurrentCulture => CultureInfo.CurrentUICulture;

        /// <summary>"Text #id", followed by a place for each format argument its callers pass.</summary>
        public static string GetString(int id)
        {
            string text = "Text #" + id;
            for (int i = 0; i < (s_formatArguments.TryGetValue(id, out var count) ? count : 0); i++)
            {
                text += " {" + i + "}";
            }

            return text;
        }

        public static string GetString(int id, bool fallback) => GetString(id);
    }

    public static class ImageProvider
    {
        /// <summary>The platform's images are not here: no image.</summary>
        public static System.Windows.Media.ImageSource GetImageSource(Images.SmallImage image) => null;
    }
}

namespace Lantedor.Sentinel.Common.Enumerations
{
    public static class Images
    {
        public enum SmallImage { App_LaptopApps, HomepageComponents }

        public enum LargeImage { App_LaptopApps }
    }

    public enum AgentType { None }

    public enum ExternalSystemType { None, GenericRESTServer }
}

namespace Lantedor.Sentinel.Common.Interfaces.Role
{
    /// <summary>The role's page of the creation wizard of the configuration tool.</summary>
    public interface IRoleSpecificCreationPage : IDisposable
    {
        string AgentServerXmlInfo { get; }
        AgentType AgentType { get; }
        string AgentXmlInfo { get; }
        string DescriptionPrefix { get; }
        ExternalSystemType ExternalSystemType { get; }
        bool IsStateValid { get; }
        string NamePrefix { get; }
        Bitmap SmallImage { get; }
        Bitmap LargeImage { get; }
        List<string> PreCreationDetails { get; }
        string XmlInfo { get; }
        IDatabaseConfiguration DatabaseConfiguration { get; }
        event Action<bool> ValidStateChanged;
        void PostCreation(IBORole role);
    }
}

namespace Lantedor.Epsilon.Common.Interfaces.Workspace
{
    public interface IWorkspace
    {
        IDatastoreProxy Proxy { get; }
    }
}

namespace Platform.Interfaces.UI.Pages
{
    /// <summary>A page of an entity in the configuration tool.</summary>
    public interface IEntityConfigurationPage
    {
        Guid Identifier { get; }
        string Text { get; }
        bool SaveState(bool beforeUnloading);
    }
}

namespace Lantedor.Diagnostics.Logging.Core
{
    public enum LogSeverity { Debug, Info, Warning, Error }
}

namespace Lantedor.Diagnostics.Logging
{
    using Lantedor.Diagnostics.Logging.Core;

    public sealed class TraceEntry
    {
        public string Message { get; set; }
    }

    public interface ILogger
    {
        void Trace(LogSeverity severity, TraceEntry entry);
    }
}

namespace Lantedor.Synergis.Routables.Notifications
{
    public enum DatabaseState
    {
        Disconnected,
        Starting,
        Creating,
        Upgrading,
        WaitingForUpgrade,
        Connected,
        Online,
        BackingUp,
        Restoring,
        CleaningUp,
        Dropping,
        ResolvingConflicts,
        Error
    }
}

namespace Lantedor.DatabaseManagement
{
    using Lantedor.Synergis.Routables.Notifications;

    public enum TransitionReason { None, Absent, Outdated, UpToDate, RoleStopped, SoftwareShutdown, DiskFull, BackupRequested, RestoreRequested, Completed }

    public sealed class DatabaseStateEventArgs : EventArgs
    {
        public DatabaseStateEventArgs(DatabaseState state, TransitionReason transitionReason)
        {
            State = state;
            TransitionReason = transitionReason;
        }

        public DatabaseState State { get; }
        public TransitionReason TransitionReason { get; }
    }

    public sealed class DatabaseCleanupEventArgs : EventArgs
    {
        public DatabaseCleanupEventArgs(string name, int retentionPeriod)
        {
            Name = name;
            RetentionPeriod = retentionPeriod;
        }

        public string Name { get; }
        public int RetentionPeriod { get; }
    }
}
