/// <summary>
/// Logging sink with a verbosity flag; the adapter prints its status lines through it.
/// </summary>
public interface ILog
{
	bool IsVerbose { get; set; }
	void PrintLine(string line);
}
