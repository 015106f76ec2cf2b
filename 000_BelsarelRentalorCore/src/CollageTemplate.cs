namespace Belsarel.Rentalor.Core;

public enum CollageTemplate { Grid, FilmStrip }
