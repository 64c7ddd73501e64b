namespace Weltetor.Wildcat.Kafka.Errors;

/// <summary>
/// None is 0, so a default value means no error.
/// </summary>
public enum ErrorCodes
{
    /// <summary>
    ///     No error.
    /// </summary>
    None,

    /// <summary>
    ///     No messages were provided to production.
    /// </summary>
    NoObjectsProvided,

    /// <summary>
    ///     The provided topic is either null, empty or mismatched.
    /// </summary>
    InvalidTopic,

    /// <summary>
    ///     The messages produced required to be at the same kind (i.e. consumers vs producers).
    /// </summary>
    MixedObjectTypes
}
