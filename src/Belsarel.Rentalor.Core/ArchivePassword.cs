using System.Text;

namespace Belsarel.Rentalor.Core;

/// <summary>
/// An archive password as the user typed it. It is kept out of options JSON and command lines; Encode gives
/// a fresh UTF-8 copy that the caller zeroes after use.
/// </summary>
public sealed class ArchivePassword
{
    private readonly char[] characters;

    public ArchivePassword(ReadOnlySpan<char> characters) => this.characters = characters.ToArray();

    public byte[] Encode() => Encoding.UTF8.GetBytes(characters);
}
