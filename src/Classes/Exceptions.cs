using System;
using System.Runtime.Serialization;

namespace WELLELIN.Classes
{
    /// <summary>
    /// A failure whose message is meant for the player. Serializable, because UpdateErrorMessage
    /// carries it from the elevated daemon to the window.
    /// </summary>
    [Serializable]
    public class BusinessException : Exception
    {
        public BusinessException(string message) : base(message)
        {
        }

        protected BusinessException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// A release server that could not be reached or gave an unusable answer.
    /// </summary>
    [Serializable]
    public class RemoteException : Exception
    {
        public RemoteException(string message) : base(message)
        {
        }

        protected RemoteException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
