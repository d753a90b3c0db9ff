using System.IO;

namespace JalraDex
{
    /// <summary>
    /// An object that FileManager.writeToFile can store, such as a game's analytics. The game
    /// hands it in; this library has no class of its own for it.
    /// </summary>
    public interface IBinarizable
    {
        void Binarize(BinaryWriter writer);
    }
}
