// Plays the COM client's part: example <template.docx> <output.docx> NAME=VALUE ...
class Program
{
	static void Main(string[] args)
	{
		var constructor = new DocXConstructor.DocXConstructor();
		for (int i = 2; i < args.Length; i++)
		{
			// The name ends at the first '=', so values may contain '='.
			int split = args[i].IndexOf('=');
			constructor.AddMacro(args[i].Substring(0, split), args[i].Substring(split + 1));
		}
		constructor.UpdateMacros(args[0], args[1]);
	}
}
