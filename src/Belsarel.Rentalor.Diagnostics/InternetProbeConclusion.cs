namespace Belsarel.Rentalor.Diagnostics;

public enum InternetProbeConclusion { ExpectedResponse, NoUsableResponse, UnexpectedResponse }
