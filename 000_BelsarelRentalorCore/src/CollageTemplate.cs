namespace Belsarel.Rentalor.Core;

/// <summary>Grid: even cells. FilmStrip: one row of frames. Polaroid: tilted cards with a caption strip.</summary>
public enum CollageTemplate { Grid, FilmStrip, Polaroid }
