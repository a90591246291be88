/*
 * Plain settings holder: a reference mode defaulting to "auto" with its value, plus per-media-type
 * and per-comparison switches, all on by default.
 */
namespace Dubblettkoll;

public class Installning
{
    public string RefLage = "auto";
    public double RefVarde;
    public bool Filmer = true, Ljudfiler = true, Bilder = true, Dokument = true;
    public bool JamforBild = true, JamforLjud = true, JamforText = true;
}
