/*
 * Defines the serializable payloads that describe publish, verify, load, message, progress,
 * terminal and node-change notifications, and keeps shared load, verify and publish counters. The
 * single-item argument types each have a List-derived companion that batches several items and
 * prints only its count. StatisticInfo updates its counters with Interlocked calls, and StatusInfo
 * holds one StatisticInfo with database ids, schema versions and status flags.
 * CommandProcessorProxy is a MarshalByRefObject. On first construction it caches
 * CommandProcessor.Instance in a static field that all proxies share, and it requests an unlimited
 * remoting lease.
 */
using System;
using System.Collections.Generic;

using static Lanlara.PublishLibrary.Loader;
using Lanlara.Xml;


namespace Lanlara.PublishLoadingCommandProcessor
{
    #region Classes

	[Serializable]
	public class NodePublishedHandlerArgs
	{
        /// <summary>
        /// Anchor, Success, ErrorCode and DatabaseID are readonly once built, while TerminalId,
        /// PublishedFiles and Report stay assignable after construction.
        /// </summary>
        public readonly Lanlara.Xml.CAnchor Anchor;
		public readonly bool            Success;
		public readonly NodeVerifyPublishErrorCode ErrorCode;
		public string                   TerminalId;
        public List<string> PublishedFiles;
        public string Report;
	    public readonly System.Guid DatabaseID;


        /// <summary>
        /// PublishedFiles gets a new List copied from the array, so later changes to the caller's
        /// array do not reach these arguments.
        /// </summary>
        public NodePublishedHandlerArgs(Lanlara.Xml.CAnchor anchor, bool success, NodeVerifyPublishErrorCode errCode, string id, string[] files, string report, System.Guid dbId)
		{
            Anchor                    = anchor;
			Success					  = success;
			ErrorCode                 = errCode;
			TerminalId				  = id;
			// A null files array leaves PublishedFiles null rather than empty, so readers must
			// check for null before enumerating.
			if (files != null)
			{
			    this.PublishedFiles = new List<string>(files);
			}
            Report = report;
		    this.DatabaseID = dbId;
		}

		/// <summary>
		/// With a terminal id of "T1" and a successful result, this prints the anchor's text
		/// followed by "[T1]: True".
		/// </summary>
		public override string ToString()
		{
            return String.Format("{0}[{1}]: {2}", this.Anchor, this.TerminalId, this.Success);
		}
    }

    /// <summary>
    /// Adds the DocumentProxy that the node came from and passes every other value unchanged to the
    /// base constructor.
    /// </summary>
    [Serializable]
    public class NodePublishedInternalHandlerArgs : NodePublishedHandlerArgs
    {
        public readonly ConfigMaster.Automation.DocumentProxy Document;


        public NodePublishedInternalHandlerArgs(ConfigMaster.Automation.DocumentProxy doc, Lanlara.Xml.CAnchor anchor, bool success, NodeVerifyPublishErrorCode errCode, string id, string[] files, string report, System.Guid dbId)
            : base(anchor, success, errCode, id, files, report, dbId)
        {
            this.Document = doc;
        }
    }

    [Serializable]
    public class NodeVerifiedHandlerArgs
    {
        public readonly Lanlara.Xml.CAnchor Anchor;
        public List<NodeVerifiedHandlerErrorInfo> Errors;
        public List<NodeVerifiedHandlerErrorInfo> Warnings;
        public readonly bool Success;
        public readonly NodeVerifyPublishErrorCode ErrorCode;
        public string TerminalId;
        public readonly Guid DatabaseID;


        /// <summary>
        /// The errors and warnings lists are stored by reference, not copied. Note the parameter
        /// order: errors come before the error code and warnings come after it.
        /// </summary>
        public NodeVerifiedHandlerArgs(Lanlara.Xml.CAnchor anchor, bool success, string id, List<NodeVerifiedHandlerErrorInfo> errors, NodeVerifyPublishErrorCode errCode, List<NodeVerifiedHandlerErrorInfo> warnings, Guid dbId)
        {
            this.Anchor = anchor;
            this.Success = success;
            this.TerminalId = id;
            this.Errors = errors;
            this.Warnings = warnings;
            this.ErrorCode = errCode;
            this.DatabaseID = dbId;
        }

        public override string ToString()
        {
            return String.Format("{0}[{1}]: {2}", this.Anchor, this.TerminalId, this.Success);
        }

        /// <summary>
        /// Derives from MarshalByRefObject, so across an application-domain boundary each entry is
        /// reached through a proxy rather than copied along with its serialized parent.
        /// </summary>
        public class NodeVerifiedHandlerErrorInfo : MarshalByRefObject
        {
            public string Path;
            public string Report;
            public Lanlara.Xml.CAnchor Anchor;

            public NodeVerifiedHandlerErrorInfo(string path, string report, Lanlara.Xml.CAnchor anc)
            {
                this.Path = path;
                this.Report = report;
                this.Anchor = anc;
            }
        }
    }

    [Serializable]
    public class NodeLoadedHandlerArgs
    {
        public readonly Lanlara.Xml.CAnchor Anchor;
        public readonly Guid DatabaseID;

        public NodeLoadedHandlerArgs(Lanlara.Xml.CAnchor anchor, Guid dbId)
        {
            this.Anchor = anchor;
            this.DatabaseID = dbId;
        }

        /// <summary>
        /// Unlike the String.Format-based overrides here, this one calls Anchor.ToString directly,
        /// so it needs a non-null Anchor.
        /// </summary>
        public override string ToString()
        {
            return this.Anchor.ToString();
        }
    }

    [Serializable]
    public class PrintMessageHandlerArgs
    {
        /// <summary>
        /// The values are bit flags and can be combined. For example, 3 means LogFile plus Window,
        /// and 0 (Unknown) selects no destination.
        /// </summary>
        [Flags]
        public enum MessageDestination
        {
            Unknown     = 0,
            LogFile     = 1,
            Window      = 2,
            StatusBar   = 4,
        }

        public readonly String              Message;
        public          MessageDestination  Destination;


        /// <summary>
        /// With no destination given, the message goes to LogFile | Window (value 3) and not to the
        /// status bar.
        /// </summary>
        public PrintMessageHandlerArgs(string message)
		{
			this.Message = message;
            Destination = MessageDestination.LogFile | MessageDestination.Window;
		}

        public PrintMessageHandlerArgs(string message, MessageDestination destination)
        {
            this.Message = message;
            Destination = destination;
        }

        public override string ToString()
        {
            return this.Message;
        }
    }

    /// <summary>
    /// The constructor argument is the initial list capacity, not an item count. A new instance is
    /// empty, and ToString reports how many messages have been added.
    /// </summary>
    [Serializable]
    public class PrintMessagesHandlerArgs : System.Collections.Generic.List<PrintMessageHandlerArgs>
    {
        public PrintMessagesHandlerArgs(int count)
            : base(count)
        {
        }

        public override string ToString()
        {
            return String.Format("{0}", this.Count);
        }
    }


    [Serializable]
    public class StatisticInfo
    {
        /// <summary>
        /// Each of these private counters changes only through the Increment and Decrement methods
        /// below, which use Interlocked so concurrent callers do not lose updates.
        /// </summary>
        private int totalLoaded;
        private int successfullyLoaded;
        private int totalVerified;
        private int totalPublished;

        /// <summary>
        /// Verifying and publishing count work in progress, so each increment is expected to be
        /// matched by a decrement when the operation ends. The successfully counters only grow.
        /// </summary>
        private int verifying;
        private int publishing;
        private int successfullyVerified;
        private int successfullyPublished;


        /// <summary>
        /// Clear sets every counter, including the two auto-properties, to zero, so a new instance
        /// starts from a known state.
        /// </summary>
        public StatisticInfo()
        {
            this.Clear();
        }


        /// <summary>
        /// Copies another instance value by value through its public getters. Each field is read
        /// separately, and the source keeps its own counters.
        /// </summary>
        public void Fill(StatisticInfo info)
        {
            this.totalLoaded = info.TotalLoaded;
            this.successfullyLoaded = info.SuccessfullyLoaded;
            this.Loading = info.Loading;
            this.totalVerified = info.TotalVerified;
            this.totalPublished = info.TotalPublished;
            this.verifying = info.Verifying;
            this.publishing = info.Publishing;
            this.successfullyVerified = info.SuccessfullyVerified;
            this.successfullyPublished = info.SuccessfullyPublished;
            this.AvailableConnections = info.AvailableConnections;
        }

        /// <summary>
        /// Resets all ten values. Plain assignment is used here, not Interlocked.
        /// </summary>
        public void Clear()
        {
            this.totalLoaded = 0;
            this.successfullyLoaded = 0;
            this.Loading = 0;
            this.totalVerified = 0;
            this.totalPublished = 0;

            this.verifying = 0;
            this.publishing = 0;
            this.successfullyVerified = 0;
            this.successfullyPublished = 0;
            this.AvailableConnections = 0;
        }

        public void IncrementTotalLoaded()
        {
			System.Threading.Interlocked.Increment(ref this.totalLoaded);
        }

        public void IncrementSuccessfullyLoaded()
        {
			System.Threading.Interlocked.Increment(ref this.successfullyLoaded);
        }

		public void IncrementTotalVerified()
		{
			System.Threading.Interlocked.Increment(ref this.totalVerified);
		}

		public void IncrementTotalPublished()
		{
			System.Threading.Interlocked.Increment(ref this.totalPublished);
		}

		public void IncrementSuccessfullyVerified()
		{
			System.Threading.Interlocked.Increment(ref this.successfullyVerified);
		}

		public void IncrementSuccessfullyPublished()
		{
			System.Threading.Interlocked.Increment(ref this.successfullyPublished);
		}

		public void IncrementVerifying()
		{
			System.Threading.Interlocked.Increment(ref this.verifying);
		}

		public void IncrementPublishing()
		{
			System.Threading.Interlocked.Increment(ref this.publishing);
		}

		public void DecrementVerifying()
		{
			System.Threading.Interlocked.Decrement(ref this.verifying);
		}

		public void DecrementPublishing()
		{
			System.Threading.Interlocked.Decrement(ref this.publishing);
		}

        /// <summary>
        /// Loading and AvailableConnections are plain auto-properties set directly by callers,
        /// unlike the counters that change through Interlocked.
        /// </summary>
        public int Loading { get; set; }

        public int TotalLoaded            { get { return this.totalLoaded; } }
        public int SuccessfullyLoaded     { get { return this.successfullyLoaded; } }
        /// <summary>
        /// Derived rather than stored: with TotalLoaded 10 and SuccessfullyLoaded 7, FailedLoaded
        /// is 3.
        /// </summary>
        public int FailedLoaded           { get { return this.TotalLoaded - this.SuccessfullyLoaded; } }
        public int TotalVerified          { get { return this.totalVerified; } }
        public int TotalPublished         { get { return this.totalPublished; } }

        public int Verifying              { get { return this.verifying; } }
        public int Publishing             { get { return this.publishing; } }
        public int SuccessfullyVerified   { get { return this.successfullyVerified; } }
        public int SuccessfullyPublished  { get { return this.successfullyPublished; } }

        public int AvailableConnections { get; set; }
    }


    [Serializable]
    public class StatusInfo
    {
		/// <summary>
		/// Flags may be combined. For example, DatabaseOpened | MaxTerminalsExceeded is 6.
		/// </summary>
		[Flags]
		public enum StatusFlagsInfo
		{
			None					= 0,
			DemoMode				= 1,
			DatabaseOpened			= 2,
			MaxTerminalsExceeded	= 4
		}

		public readonly System.Guid[]             DatabaseID;
		public          StatusFlagsInfo           StatusFlags;
		/// <summary>
		/// The reference is readonly but the object is mutable, so callers update it in place, for
		/// example through Fill or the increment methods.
		/// </summary>
		public readonly StatisticInfo             Statistic = new StatisticInfo();
        public readonly string[]                  SchemaVersions;


        /// <summary>
        /// Both arrays are stored as given, without copying, and Statistic starts with all counters
        /// at zero.
        /// </summary>
        public StatusInfo(Guid[] dbId, string[] schemaVersions, StatusFlagsInfo status)
		{
            this.DatabaseID = dbId;
			this.StatusFlags = status;
		    this.SchemaVersions = schemaVersions;
		}
	}

    [Serializable]
    public class ProgressHandlerArgs
	{
        public readonly string   TerminalID;
        public readonly string   FileName;
        public readonly int      CurrentProgress;
        public readonly int      FileSize;
        public readonly int      TotalSize;

        public ProgressHandlerArgs(string terminalID, string fileName, int currentProgress, int fileSize, int totalSize)
        {
            this.TerminalID      = terminalID;
            this.FileName        = fileName;
            this.CurrentProgress = currentProgress;
            this.FileSize        = fileSize;
            this.TotalSize       = totalSize;
        }

        public override string ToString()
        {
            // Percent is CurrentProgress over FileSize, truncated toward zero. For example, 512 of
            // 2048 bytes prints "T1 - 25%" for terminal T1. TotalSize plays no part here.
            return String.Format("{0} - {1}%", this.TerminalID, (int)(((double)this.CurrentProgress / (double)this.FileSize) * 100));
        }
    }

    /// <summary>
    /// As with the other List-derived batches, the constructor argument only sets initial capacity,
    /// and ToString prints the number of entries.
    /// </summary>
    [Serializable]
    public class ProgressesHandlerArgs : System.Collections.Generic.List<ProgressHandlerArgs>
    {
        public ProgressesHandlerArgs(int count)
            : base(count)
        {
        }

        public override string ToString()
        {
            return String.Format("{0}", this.Count);
        }
    }

    [Serializable]
    public class TerminalProcessedHandlerArgs
    {
        public readonly string        TerminalName;
        public readonly bool          Result;
        public readonly ProcessedResult ProcessedResult;
        public readonly string SerialNumber;
        public readonly Guid DatabaseID;

        /// <summary>
        /// The parameter order (name, serial number, result, processed result, database id) differs
        /// from the field declaration order, so positional callers must follow the constructor.
        /// </summary>
        public TerminalProcessedHandlerArgs(string terminalName, string serialNumber, bool result, ProcessedResult processedResult, System.Guid dbId)
        {
            this.TerminalName   = terminalName;
            this.SerialNumber   = serialNumber;
            this.Result         = result;
            this.ProcessedResult= processedResult;
            this.DatabaseID     = dbId;
	    }

        public override string ToString()
        {
            return this.TerminalName;
        }
    }

    [Serializable]
    public class TerminalConnectingHandlerArgs
    {
        /// <summary>
        /// Terminal id (terminal name)
        /// </summary>
        public readonly string TerminalId;

        /// <summary>
        /// Terminal document.
        /// </summary>
        public readonly ConfigMaster.Automation.DocumentProxy Document;

        /// <summary>
        /// The constructor is internal, so only code in this assembly creates these arguments.
        /// Outside handlers can only read them.
        /// </summary>
        internal TerminalConnectingHandlerArgs(string terminalId, ConfigMaster.Automation.DocumentProxy doc)
        {
            this.TerminalId = terminalId;
            this.Document = doc;
        }
    }


	public class TerminalConnectingExHandlerArgs
	{
		/// <summary>
		/// Terminal id (terminal name)
		/// </summary>
		public readonly string TerminalId;

        public readonly string SerialNumber;

		public readonly string Sam;

		/// <summary>
		/// Terminal document.
		/// </summary>
		public readonly ConfigMaster.Automation.DocumentProxy Document;


		/// <summary>
		/// Adds the serial number and the Sam value to the terminal id and document carried by the
		/// plain connecting arguments.
		/// </summary>
		internal TerminalConnectingExHandlerArgs(string terminalId, string serialNumber, string sam, ConfigMaster.Automation.DocumentProxy doc)
		{
			this.TerminalId = terminalId;
            this.SerialNumber = serialNumber;
            this.Sam = sam;
			this.Document = doc;
		}
	}

    /// <summary>
    /// Describes one changed node by its full path and new value. DatabaseID and Anchor stay
    /// assignable after construction.
    /// </summary>
    [Serializable]
    public class NodeChangedHandlerArgs
    {
        public readonly string FullPath;
        public readonly string NewValue;
        public Guid DatabaseID;
        public Lanlara.Xml.CAnchor Anchor;


        public NodeChangedHandlerArgs(string fullPath, string newValue, System.Guid dbId, CAnchor anchor)
        {
            this.FullPath = fullPath;
            this.NewValue = newValue;
            this.DatabaseID = dbId;
            this.Anchor = anchor;
        }

        /// <summary>
        /// Makes a shallow copy: the strings and Guid are copied, and the copy shares the same
        /// CAnchor reference. Reassigning the copy's DatabaseID or Anchor leaves the source
        /// untouched.
        /// </summary>
        public NodeChangedHandlerArgs(NodeChangedHandlerArgs args)
        {
            this.FullPath = args.FullPath;
            this.NewValue = args.NewValue;
            this.DatabaseID = args.DatabaseID;
            this.Anchor = args.Anchor;
        }

        public override string ToString()
        {
            return this.FullPath;
        }
    }

    [Serializable]
    public class NodesChangedHandlerArgs : System.Collections.Generic.List<NodeChangedHandlerArgs>
    {
        public NodesChangedHandlerArgs(int count)
            : base(count)
        {
        }

        public override string ToString()
        {
            return String.Format("{0}", this.Count);
        }
    }

    /// <summary>
    /// Carries the parent's path, the inserted content as XML text, and the parent's anchor. It
    /// does not hold an anchor for the new node itself.
    /// </summary>
    [Serializable]
    public class NodeInsertedHandlerArgs
    {
        public readonly string FullPathToParent;
        public readonly string NewValueXml;
        public Guid DatabaseID;
        public Lanlara.Xml.CAnchor AnchorParent;


        public NodeInsertedHandlerArgs(string fullPathToParent, string newValueXml, System.Guid dbId, CAnchor anchorParent)
        {
            this.FullPathToParent = fullPathToParent;
            this.NewValueXml = newValueXml;
            this.DatabaseID = dbId;
            AnchorParent = anchorParent;
        }

        /// <summary>
        /// Makes the same shallow copy as the node-changed copy constructor, so the AnchorParent
        /// reference is shared with the source.
        /// </summary>
        public NodeInsertedHandlerArgs(NodeInsertedHandlerArgs args)
        {
            this.FullPathToParent = args.FullPathToParent;
            this.NewValueXml = args.NewValueXml;
            this.DatabaseID = args.DatabaseID;
            this.AnchorParent = args.AnchorParent;
        }

        public override string ToString()
        {
            return this.FullPathToParent;
        }
    }

    /// <summary>
    /// Arguments stored node inserted event
    /// </summary>
    [Serializable]
    public class NodesInsertedHandlerArgs : System.Collections.Generic.List<NodeInsertedHandlerArgs>
    {
        public NodesInsertedHandlerArgs(int count)
            : base(count)
        {
        }

        public override string ToString()
        {
            return String.Format("{0}", this.Count);
        }
    }


    #endregion

    public class CommandProcessorProxy : MarshalByRefObject
    {
        /// <summary>
        /// Static, so every proxy in this application domain shares one cached CommandProcessor. It
        /// is null until the first proxy is constructed.
        /// </summary>
        private static CommandProcessor instance;

        /// <summary>
        /// Only the first construction reads CommandProcessor.Instance. Later proxies find the
        /// field already set and reuse that value.
        /// </summary>
        public CommandProcessorProxy()
        {
            if (instance == null)
            {
                instance = CommandProcessor.Instance;
            }
        }

        /// <summary>
        /// Returning null gives an unlimited lease, so a remote client's proxy is not disconnected
        /// after sitting idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Returns the shared static reference, so every proxy gives back the same
        /// CommandProcessor.
        /// </summary>
        public CommandProcessor Instance
        {
            get { return instance; }
        }
    }
}
