/*
 * Tests VdirUtil against the metabase stub, which keeps its keys in metabase.xml in the current
 * folder. Each test makes a new temporary folder its current folder, so metabase.xml starts absent
 * there. A test writes vdirs.xml into that folder and reads the resulting keys back by path under
 * the site root. Console output is captured, so tests can check the messages VdirUtil prints when
 * it reports a missing key instead of throwing.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using RENRITIA.Util;
using Xunit;

// One class, so that no two tests share metabase.xml at once; each runs in a fresh current folder.
public class VdirUtilTests
{
	private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
	private readonly StringWriter output = new StringWriter();

	public VdirUtilTests()
	{
		Directory.CreateDirectory(folder);
		Directory.SetCurrentDirectory(folder);
		// This redirect is process-wide, and the "cannot find the path" checks read it back from
		// output.
		Console.SetOut(output);
	}

	private static DirectoryEntry Key(string path)
	{
		return new DirectoryEntry("IIS://localhost/W3SVC/1/Root" + path);
	}

	private static string Vdir(string name, string parent, string path)
	{
		return "\t<vdir>\n\t\t<name>" + name + "</name>\n\t\t<parent>" + parent + "</parent>\n\t\t<path>" + path + "</path>\n\t</vdir>\n";
	}

	private void Apps(bool create, params string[] vdirs)
	{
		File.WriteAllText("vdirs.xml", "<vdirs>\n" + string.Concat(vdirs) + "</vdirs>\n");
		VdirUtil.CreateOrDeleteApps(folder, "vdirs.xml", create);
	}

	/// <summary>
	/// C names A as its parent and sits between the two top-level entries.
	/// </summary>
	private readonly string[] threeApps = { Vdir("A", "", "a"), Vdir("C", "A", "c"), Vdir("B", "", "b") };

	[Fact]
	public void CreatesEachApplicationOnceWithItsSettings()
	{
		Apps(true, threeApps);
		foreach (string app in new[] { "/A", "/A/C", "/B" })
		{
			PropertyCollection properties = Key(app).Properties;
			// The expected folder is the lowercased last letter of the key path, so "/A/C" gives
			// folder\c.
			Assert.Equal(folder + @"\" + app.Substring(app.Length - 1).ToLower(), properties["Path"].Value);
			Assert.Equal(new object[] { true, false, true, app.Substring(app.Length - 1), 0, 1 }, new[] {
				properties["AccessRead"].Value, properties["AccessExecute"].Value, properties["AccessScript"].Value,
				properties["AppFriendlyName"].Value, properties["AppIsolated"].Value, (int)properties["AuthFlags"].Value & 1 });
		}
		// A second run over the same file must leave metabase.xml byte-identical, so nothing is
		// duplicated or written differently.
		string metabase = File.ReadAllText("metabase.xml");
		Apps(true, threeApps);
		Assert.Equal(metabase, File.ReadAllText("metabase.xml"));
	}

	[Fact]
	public void DeletesTopLevelApplicationsOnly()
	{
		Apps(true, threeApps);
		// Listing only the child C leaves C in place and reports no missing key.
		Apps(false, Vdir("C", "A", "c"));
		Assert.NotNull(Key("/A").Children.Find("C", "IIsWebVirtualDir"));
		Assert.DoesNotContain("cannot find the path", output.ToString());
		// With no white space between the elements
		Apps(false, string.Concat(threeApps).Replace("\n", "").Replace("\t", ""));
		Assert.Throws<COMException>(() => Key("").Children.Find("A", "IIsWebVirtualDir"));
		Assert.Throws<COMException>(() => Key("").Children.Find("B", "IIsWebVirtualDir"));
		// A is gone by now, so this delete prints the message rather than throwing.
		VdirUtil.DeleteApplication("A");
		Assert.Contains("cannot find the path", output.ToString());
	}

	[Fact]
	public void KeepsOtherAuthenticationMethods()
	{
		DirectoryEntry root = Key("");
		// Set on the root and inherited by A; the expected 5 is this 4 with the 1 bit added.
		root.Properties["AuthFlags"].Value = 4;
		root.CommitChanges();
		VdirUtil.CreateApplication("A", "", folder);
		Assert.Equal(5, Key("/A").Properties["AuthFlags"].Value);
	}

	[Fact]
	public void MissingParentReachesTheCaller()
	{
		Assert.Throws<COMException>(() => VdirUtil.CreateApplication("A", "Missing", folder));
	}

	[Fact]
	public void ScriptMapIsAddedAfterTheInheritedEntries()
	{
		DirectoryEntry root = Key("");
		// Index 0 and then index 1 each append to the list through the stub's indexer.
		root.Properties["ScriptMaps"][0] = ".asp,asp.dll,5,GET";
		root.Properties["ScriptMaps"][1] = ".aspx,aspnet.dll,1,GET";
		root.CommitChanges();
		VdirUtil.CreateApplication("A", "", folder);
		VdirUtil.CreateScriptMapEntry("A", ".ext", "isapi", true);
		VdirUtil.CreateScriptMapEntry("A", ".other", "isapi", false);
		// The inherited entries come first; the flag is 5 for true and 1 for false.
		Assert.Equal(new[] { ".asp,asp.dll,5,GET", ".aspx,aspnet.dll,1,GET", ".ext,isapi,5,GET, HEAD, POST",
			".other,isapi,1,GET, HEAD, POST" }, Key("/A").Properties["ScriptMaps"].Value);
		// The root keeps its two entries, so A holds its own copy.
		Assert.Equal(2, ((object[])Key("").Properties["ScriptMaps"].Value).Length);
		VdirUtil.CreateScriptMapEntry("Missing", ".ext", "isapi", true);
		Assert.Contains("cannot find the path", output.ToString());
	}

	[Fact]
	public void RejectsAnotherLayout()
	{
		File.WriteAllText("apps.xml", "<apps>\n</apps>\n");
		Assert.Throws<XmlException>(() => VdirUtil.CreateOrDeleteApps(folder, "apps.xml", true));
		// Elements out of order, with parent before name, fail too, as does a root other than
		// vdirs.
		Assert.Throws<XmlException>(() => Apps(true, "\t<vdir>\n\t\t<parent></parent>\n\t\t<name>A</name>\n\t\t<path>a</path>\n\t</vdir>\n"));
	}
}
