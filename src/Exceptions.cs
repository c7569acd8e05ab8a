/*
 * Defines two serializable exception types with the same shape, and each constructor only forwards
 * its message, inner exception or serialization data to Exception without adding fields of its
 * own.
 */
using System;
using System.Runtime.Serialization;

[Serializable]
public class DetectionFailException : Exception
{
    public DetectionFailException() { }
    public DetectionFailException(string message) : base(message) { }
    public DetectionFailException(string message, Exception innerException) : base(message, innerException) { }
    /// <summary>
    /// Rebuilds the exception from stored data when it is deserialized.
    /// </summary>
    protected DetectionFailException(SerializationInfo info, StreamingContext context) : base(info, context) { }
}

[Serializable]
public class PullImageFailException : Exception
{
    public PullImageFailException() { }
    public PullImageFailException(string message) : base(message) { }
    public PullImageFailException(string message, Exception innerException) : base(message, innerException) { }
    protected PullImageFailException(SerializationInfo info, StreamingContext context) : base(info, context) { }
}
