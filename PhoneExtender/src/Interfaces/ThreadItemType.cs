namespace PhoneExtender.Interfaces
{
    /// <summary>
    /// Direction of a message in a conversation thread (the phone's message types 1 and 2)
    /// </summary>
    public enum ThreadItemType
    {
        Ignore = 0,
        Received = 1,
        Sent = 2,
    }
}
