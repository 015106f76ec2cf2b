namespace Belsarel.Rentalor.Core;

/// <summary>An error whose message is meant for the user (Hungarian); the start prints it and exits with 1.</summary>
public class UserOperationException : Exception
{
    public UserOperationException(string message) : base(message) { }
}
