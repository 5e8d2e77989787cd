/*
 * Defines the serializable messages passed between the main process and the update daemon, plus
 * the UpdateMessage envelope that pairs a message type with its boxed payload.
 */
using System;


namespace WELLELIN.Classes
{
    public class Update
    {
        public UpdateStep Step;
        public UInt64 Size;
    }

    [Serializable]
    public class UpdateReadyMessage {
    }

    [Serializable]
    public class UpdateStartMessage
    {
        public UpdateStep UpdateStep;
    }

    [Serializable]
    public class UpdateCancelMessage
    {
    }

    [Serializable]
    public class UpdateKillMessage
    {
    }

    [Serializable]
    public class UpdateStatusMessage
    {
        public UpdateComponent Component;
        public UpdateStatus Status;
        /// <summary>
        /// Nullable: set for phase progress and left null in download messages, which fill
        /// ProgressDownload instead.
        /// </summary>
        public int? ProgressPercent;
        public DownloadStats ProgressDownload;
    }

    [Serializable]
    public class UpdateErrorMessage
    {
        public UpdateStatus Status;
        public Exception Exception;
        public string ErrorMessage;
    }

    [Serializable]
    public class UpdateDoneMessage
    {
        public UpdateStep UpdateStep;
        /// <summary>
        /// 0 on success and 1 when the step ended in Error, as set by HandleMessageType.
        /// </summary>
        public int ReturnCode;
    }

    [Serializable] public class UpdateMessage
    {
        public UpdateMessageType Type;
        /// <summary>
        /// The receiver casts this back according to Type; for example, a Start payload is cast to
        /// UpdateStartMessage.
        /// </summary>
        public object Message;
    }

}
