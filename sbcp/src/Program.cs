/*
 * Entry point; constructing SbcpConsoleCore performs the entire console run.
 */
using SuperBulkCopy.Classes;
using sbcp.Classes;

namespace sbcp
{
	class Program
	{
		static void Main(string[] args) {
			new SbcpConsoleCore(args);
		}
	}
}
