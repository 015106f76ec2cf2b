namespace Belsarel.Rentalor.Diagnostics;

public enum InternetProbeState { Passed, Failed, TimedOut, Redirected, HttpError, UnexpectedResponse }
