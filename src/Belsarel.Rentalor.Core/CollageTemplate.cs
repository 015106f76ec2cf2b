namespace Belsarel.Rentalor.Core;

/// <summary>Grid: even cells. FilmStrip: one row of frames.</summary>
public enum CollageTemplate { Grid, FilmStrip }
