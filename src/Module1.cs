/*
 * Updates the Win32 version resource of a file or, under ADDSTR, writes one language's strings
 * into the file's string table, and returns 1 on success or 0 on failure. Main reads its settings
 * in one of two ways: from a settings file named by the first argument, or, for the NONE and
 * ADDSTR commands, from the later arguments. A settings file either rebuilds the version resource
 * from scratch, when its second line is 1, or edits the existing StringFileInfo in place. NONE
 * always takes the in-place path and changes only the version. The rebuild path keeps the file's
 * bytes so the catch block can write them back, and errors show a message box except under ADDSTR.
 */
using System;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Vestris.ResourceLib;

namespace SSEInt2
{
    [StandardModule]
    internal sealed class Module1
    {
        [System.STAThread]
        public static int Main(string[] args)
        {
            int result;
            // These are declared outside the try block so the catch block can still read the
            // command, the target path and the saved bytes.
            string command = null;
            string targetFile = null;
            // This stays null unless the rebuild path gets as far as copying the file, and null
            // tells the catch block there is nothing to restore.
            byte[] originalFile = null;
            try
            {
                // With no arguments nothing is touched, and 0 is returned, the same code as a
                // failure.
                if (args.Length <= 0)
                {
                    System.Console.WriteLine("This tool is internally used by SSE Setup and is not intended to be run standalone.");
                    return 0;
                }
                command = args[0];
                string version = null;
                int entryCount = 0;
                bool rebuild = false;
                bool setLanguage = false;
                ushort languageId = 0;
                ushort codePage = 0;
                string line;
                // Index 0 is never used, and settings lines fill indices 1 to 20. A 21st line
                // throws, and the catch block reports it and returns 0.
                string[] entries = new string[21];
                // The command is trimmed and compared case-sensitively, so anything other than
                // exactly NONE or ADDSTR, "none" included, is opened as a settings file path.
                if (Operators.CompareString(Strings.Trim(command), "NONE", TextCompare: false) != 0 & Operators.CompareString(Strings.Trim(command), "ADDSTR", TextCompare: false) != 0)
                {
                    using StreamReader streamReader = File.OpenText(command);
                    // The settings file gives, in order: the target file, a rebuild flag, the
                    // language id, the code page and the version. Every later line is a key=value
                    // entry.
                    targetFile = Strings.Trim(streamReader.ReadLine());
                    line = Strings.Trim(streamReader.ReadLine());
                    rebuild = false;
                    if (Operators.CompareString(line, "1", TextCompare: false) == 0)
                    {
                        rebuild = true;
                    }
                    line = Strings.Trim(streamReader.ReadLine());
                    // A trailing "*" asks for the resource's own language to be set as well. For
                    // example, "1033*" sets setLanguage and leaves "1033" to parse. Without the
                    // "*", the id still goes into the string table and the Translation var.
                    if (Strings.InStr(line, "*", CompareMethod.Binary) > 0)
                    {
                        setLanguage = true;
                        line = Strings.Mid(line, 1, Strings.InStr(line, "*", CompareMethod.Binary) - 1);
                    }
                    // A non-numeric value or one above 65535 throws here and ends in the catch
                    // block.
                    languageId = Convert.ToUInt16(line);
                    line = Strings.Trim(streamReader.ReadLine());
                    codePage = Convert.ToUInt16(line);
                    version = Strings.Trim(streamReader.ReadLine());
                    entryCount = 0;
                    // Blank lines are stored too, and the entry loops later skip them because they
                    // have no "=".
                    while (!streamReader.EndOfStream)
                    {
                        entryCount = checked(entryCount + 1);
                        entries[entryCount] = Strings.Trim(streamReader.ReadLine());
                    }
                    streamReader.Close();
                }
                else
                {
                    if (Operators.CompareString(Strings.Trim(command), "NONE", TextCompare: false) == 0)
                    {
                        // NONE leaves rebuild false, so it always edits the existing resource in
                        // place. Missing arguments throw into the catch block.
                        targetFile = Strings.Trim(args[1]);
                        version = Strings.Trim(args[2]);
                        entryCount = 0;
                    }
                    if (Operators.CompareString(Strings.Trim(command), "ADDSTR", TextCompare: false) == 0)
                    {
                        targetFile = Strings.Trim(args[1]);
                        string languageFile = Strings.Trim(args[2]);
                        int baseId = Conversions.ToInteger(Strings.Trim(args[3]));
                        string langName = null;
                        string langId = null;
                        string subLangId = null;
                        string fontName = null;
                        string fontSizeLevel = null;
                        string fontCharset = null;
                        StreamReader languageReader = File.OpenText(languageFile);
                        bool inTranslations = false;
                        bool inGeneralSettings = false;
                        int translationCount = 0;
                        // Translation lines fill indices 1 to 1000, and index 0 is unused.
                        string[] translations = new string[1001];
                        while (!languageReader.EndOfStream)
                        {
                            line = Strings.Trim(languageReader.ReadLine());
                            if (Operators.CompareString(Strings.Trim(line), "[GENERAL SETTINGS]", TextCompare: false) == 0)
                            {
                                inGeneralSettings = true;
                            }
                            // Once "[TRANSLATIONS]" is seen, every remaining line of the file
                            // counts as a translation, because nothing turns the flag off again.
                            if (Operators.CompareString(Strings.Trim(line), "[TRANSLATIONS]", TextCompare: false) == 0)
                            {
                                inGeneralSettings = false;
                                inTranslations = true;
                            }
                            if (inGeneralSettings)
                            {
                                // InStr returns 1 only when the upper-cased line starts with the
                                // key, so key names match in any case. The +9 is the length of
                                // "LANGNAME:", so Mid, which counts from 1, starts just after the
                                // colon. For example, "LangName: French" yields "French". The line
                                // was already trimmed on reading, so positions in the trimmed copy
                                // match the line.
                                if (Strings.InStr(1, Strings.UCase(Strings.Trim(line)), "LANGNAME:") == 1)
                                {
                                    langName = Strings.Trim(Strings.Mid(line, Strings.InStr(1, Strings.UCase(Strings.Trim(line)), "LANGNAME:") + 9));
                                }
                                if (Strings.InStr(1, Strings.UCase(Strings.Trim(line)), "LANGID:") == 1)
                                {
                                    langId = Strings.Trim(Strings.Mid(line, Strings.InStr(1, Strings.UCase(Strings.Trim(line)), "LANGID:") + 7));
                                }
                                if (Strings.InStr(1, Strings.UCase(Strings.Trim(line)), "SUBLANGID:") == 1)
                                {
                                    subLangId = Strings.Trim(Strings.Mid(line, Strings.InStr(1, Strings.UCase(Strings.Trim(line)), "SUBLANGID:") + 10));
                                }
                                if (Strings.InStr(1, Strings.UCase(Strings.Trim(line)), "FONTNAME:") == 1)
                                {
                                    fontName = Strings.Trim(Strings.Mid(line, Strings.InStr(1, Strings.UCase(Strings.Trim(line)), "FONTNAME:") + 9));
                                }
                                if (Strings.InStr(1, Strings.UCase(Strings.Trim(line)), "FONTSIZELEVEL:") == 1)
                                {
                                    fontSizeLevel = Strings.Trim(Strings.Mid(line, Strings.InStr(1, Strings.UCase(Strings.Trim(line)), "FONTSIZELEVEL:") + 14));
                                }
                                if (Strings.InStr(1, Strings.UCase(Strings.Trim(line)), "FONTCHARSET:") == 1)
                                {
                                    fontCharset = Strings.Trim(Strings.Mid(line, Strings.InStr(1, Strings.UCase(Strings.Trim(line)), "FONTCHARSET:") + 12));
                                }
                            }
                            if (inTranslations)
                            {
                                // The "[TRANSLATIONS]" header line itself is stored first. It is
                                // dropped later because it has no "=".
                                translationCount = checked(translationCount + 1);
                                translations[translationCount] = Strings.Trim(line);
                            }
                        }
                        languageReader.Close();
                        if (translationCount > 0)
                        {
                            StringResource stringResource = new StringResource();
                            // Conversion.Str puts a leading space before non-negative numbers,
                            // hence the Trim. The header is the general settings joined by ";" and
                            // ending with the base id, for example "French;12;1;Font;2;0;5000".
                            string header = langName + ";" + langId + ";" + subLangId + ";" + fontName + ";" + fontSizeLevel + ";" + fontCharset + ";" + Strings.Trim(Conversion.Str(baseId));
                            // Win32 string tables hold 16 ids per block, and the block is id / 16
                            // + 1. For example, 5000 goes to block 313. Name is set again before
                            // each write so the block matches the id.
                            stringResource.Name = new ResourceId(StringResource.GetBlockId(baseId));
                            // The checked cast throws for a base id outside 0 to 65535, and under
                            // ADDSTR that failure only shows as a return of 0.
                            stringResource[checked((ushort)baseId)] = header;
                            stringResource.SaveTo(targetFile);
                            for (int i = 1; i <= translationCount; i = checked(i + 1))
                            {
                                int equalsPos = Strings.InStr(translations[i], "=");
                                int commentPos = Strings.InStr(translations[i], "//");
                                // At least one character must come before "=", and lines starting
                                // with "//" are skipped as comments.
                                if (equalsPos > 1 & commentPos != 1)
                                {
                                    // Val reads the leading number, so "3 = Next" gives 3. A
                                    // non-numeric prefix gives 0, which targets the base id
                                    // itself, where the header is stored.
                                    int offset = checked((int)Math.Round(Conversion.Val(Strings.Mid(translations[i], 1, equalsPos - 1))));
                                    string translation;
                                    if (commentPos > 1)
                                    {
                                        // Only the text between "=" and a later "//" is kept, so
                                        // "3=Next // button" becomes "Next".
                                        translation = Strings.Trim(Strings.Mid(translations[i], equalsPos + 1, commentPos - equalsPos - 1));
                                    }
                                    else
                                    {
                                        translation = Strings.Trim(Strings.Mid(translations[i], equalsPos + 1));
                                    }
                                    // For example, a base id of 5000 with offset 3 gives 5003,
                                    // which falls in block 313.
                                    int stringId = checked(baseId + offset);
                                    stringResource.Name = new ResourceId(StringResource.GetBlockId(stringId));
                                    stringResource[checked((ushort)stringId)] = translation;
                                    // The file is saved after every string rather than once at the
                                    // end.
                                    stringResource.SaveTo(targetFile);
                                }
                            }
                        }
                        // ADDSTR returns 1 even when no translations were found, and it never
                        // reaches the version code below.
                        return 1;
                    }
                }
                VersionResource versionResource = new VersionResource();
                if (rebuild)
                {
                    versionResource.LoadFrom(targetFile);
                    if (setLanguage)
                    {
                        // Setting the language here, before the clearing save, writes the emptied
                        // resource under the requested language.
                        versionResource.Language = languageId;
                    }
                    // The old version tables are cleared and saved, then the file is reloaded, so
                    // the rebuilt resource starts with no earlier StringFileInfo or VarFileInfo
                    // blocks. The file is kept first, and the catch block puts it back if a later
                    // step fails.
                    originalFile = File.ReadAllBytes(targetFile);
                    // Clearing, saving and reloading leaves an empty resource with no earlier
                    // StringFileInfo or VarFileInfo blocks.
                    versionResource.Resources.Clear();
                    versionResource.SaveTo(targetFile);
                    versionResource.LoadFrom(targetFile);
                    StringFileInfo stringFileInfo = new StringFileInfo();
                    versionResource[stringFileInfo.Key] = stringFileInfo;
                    StringTable stringTable = new StringTable();
                    if (setLanguage)
                    {
                        // The language is set again because the reload just above re-read the
                        // object from the file.
                        versionResource.Language = languageId;
                    }
                    // An empty version leaves the file and product version fields as they were
                    // loaded.
                    if (Operators.CompareString(version, "", TextCompare: false) != 0)
                    {
                        versionResource.FileVersion = version;
                        versionResource.ProductVersion = version;
                    }
                    stringTable.LanguageID = languageId;
                    stringTable.CodePage = codePage;
                    // The table is added before the version strings and entries are written
                    // through the StringFileInfo indexer below.
                    stringFileInfo.Strings.Add(stringTable.Key, stringTable);
                    if (Operators.CompareString(version, "", TextCompare: false) != 0)
                    {
                        stringFileInfo["FileVersion"] = version;
                        stringFileInfo["ProductVersion"] = version;
                    }
                    if (entryCount > 0)
                    {
                        for (int i = 1; i <= entryCount; i = checked(i + 1))
                        {
                            int equalsPos = Strings.InStr(entries[i], "=");
                            // A blank line or a line without "=" is skipped.
                            if (equalsPos == 0)
                            {
                                continue;
                            }
                            // The key is the text before the first "=", and the value is
                            // everything after it, including further "=" signs. For example,
                            // "Comments=a=b" gives key "Comments" and value "a=b". Spaces around
                            // the "=" are kept.
                            string key = Strings.Mid(entries[i], 1, equalsPos - 1);
                            string value = Strings.Mid(entries[i], equalsPos + 1);
                            stringFileInfo[key] = value;
                        }
                    }
                    VarFileInfo varFileInfo = new VarFileInfo();
                    versionResource[varFileInfo.Key] = varFileInfo;
                    VarTable varTable = new VarTable("Translation");
                    varFileInfo.Vars.Add(varTable.Key, varTable);
                    // The Translation var pairs the same language id and code page that were given
                    // to the string table.
                    varTable.Languages.Add(languageId, codePage);
                    versionResource.SaveTo(targetFile);
                }
                else
                {
                    versionResource.LoadFrom(targetFile);
                    // The in-place path only edits the StringFileInfo already in the file, and it
                    // leaves that file's languages and code pages unchanged.
                    StringFileInfo stringFileInfo2 = (StringFileInfo)versionResource["StringFileInfo"];
                    if (Operators.CompareString(version, "", TextCompare: false) != 0)
                    {
                        versionResource.FileVersion = version;
                        versionResource.ProductVersion = version;
                    }
                    if (Operators.CompareString(version, "", TextCompare: false) != 0)
                    {
                        stringFileInfo2["FileVersion"] = version;
                        stringFileInfo2["ProductVersion"] = version;
                    }
                    if (entryCount > 0)
                    {
                        for (int i = 1; i <= entryCount; i = checked(i + 1))
                        {
                            int equalsPos = Strings.InStr(entries[i], "=");
                            // A blank line or a line without "=" is skipped.
                            if (equalsPos == 0)
                            {
                                continue;
                            }
                            string key2 = Strings.Mid(entries[i], 1, equalsPos - 1);
                            string value2 = Strings.Mid(entries[i], equalsPos + 1);
                            stringFileInfo2[key2] = value2;
                        }
                    }
                    versionResource.SaveTo(targetFile);
                }
                result = 1;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                if (originalFile != null)
                {
                    // The bytes copied before the clearing save are written back, so a failed
                    // rebuild after that point leaves the file as it was.
                    File.WriteAllBytes(targetFile, originalFile);
                }
                // ADDSTR failures show no message, so its caller sees only the return value of 0.
                if (Operators.CompareString(Strings.Trim(command), "ADDSTR", TextCompare: false) != 0)
                {
                    Interaction.MsgBox("SSEINT2 Error: " + Information.Err().Description);
                }
                result = 0;
                ProjectData.ClearProjectError();
            }
            return result;
        }
    }
}
