using System.IO;

namespace Circuit
{
	/// <summary>
	/// A MemoryUndoRepository that persists every committed state to a file.
	/// </summary>
	public class FileRepository : MemoryUndoRepository
	{
		readonly string _path;

		public FileRepository (string path, string dump)
			: base (dump)
		{
			_path = path;
		}

		protected override void Commit (string state)
		{
			// The base constructor commits nothing, so _path is set before the first call.
			File.WriteAllText (_path, state);
		}
	}
}
