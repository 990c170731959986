/*
 * Progress of one file copy; Fraction is 1 when TotalBytes is not positive.
 */
namespace Diablo09Launcher.Models;

public sealed record FileProgress(string FileName, long BytesDone, long TotalBytes)
{
    public double Fraction => TotalBytes > 0 ? (double)BytesDone / TotalBytes : 1d;
}
