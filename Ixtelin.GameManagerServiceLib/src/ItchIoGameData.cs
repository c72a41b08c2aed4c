/*
 * Plain holder for one installed itch.io game: an ID, a display title and the path of its
 * executable, all set by the constructor.
 */
namespace Ixtelin.GameManagerServiceLib
{
    public class ItchIoGameData
    {
        public ItchIoGameData(string id, string title, string filePath)
        {
            Id = id;
            Title = title;
            FilePath = filePath;
        }

        public string FilePath { get; set; }

        public string Id { get; set; }

        public string Title { get; set; }
    }
}
