// What a setup program does with VdirUtil: install <folder>, uninstall <folder>,
// or map <app> <extension> <isapi dll>.
using System;
using RENRITIA.Util;

class Program
{
	static void Main(string[] args)
	{
		if (args[0] == "map")
			VdirUtil.CreateScriptMapEntry(args[1], args[2], args[3], true);
		else
			VdirUtil.CreateOrDeleteApps(args[1], "vdirs.xml", args[0] == "install");
	}
}
