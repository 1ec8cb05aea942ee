/*
 * Loads the action definitions stored as subkeys of a registry key into a list, one Action per
 * subkey. Each Action reads its values with defaults and then writes every value back with an
 * explicit registry kind, so after loading each subkey holds a complete, typed set of values.
 * Actions drives the enumeration and optional tracing, and the subkeys must be opened writable for
 * the write-back.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace PacketTranslator
{
    public class Action
    {
        public string Name = string.Empty;
        public string SelectorExpression = string.Empty;
        public string SearchExpression = string.Empty;
        public string Replace = string.Empty;
        public string Add = string.Empty;
        public bool Drop = false;
        public bool CalculateResponse = false;
        public bool Enabled = false;
        public bool FixDTMFDuration = false;
        public bool FixContentLength = false;
        public int FixDTMFDurationValue = 100;
        public string Password = string.Empty;

        public Action(RegistryKey action)
        {
            // The key's full path with the Actions prefix removed, which leaves just the subkey
            // name when the key lies under that path in the local machine hive.
            Name = action.Name.Replace(@"HKEY_LOCAL_MACHINE\SOFTWARE\valdaNo\Packet Translator\Actions\", string.Empty);
            // Multi-string values are joined with newlines so they can be edited as one string,
            // and are split on newlines again below. A missing value yields an empty string, which
            // is written back as a one-element list holding an empty string. A value stored with
            // another kind makes the cast throw.
            SelectorExpression = String.Join(Environment.NewLine, (string[])action.GetValue("SelectorExpression", new string[] {}));
            SearchExpression = String.Join(Environment.NewLine, (string[])action.GetValue("SearchExpression", new string[] {}));
            Replace = (string)action.GetValue("Replace", string.Empty);
            Add = String.Join(Environment.NewLine, (string[])action.GetValue("Add", new string[] {}));
            Password = (string)action.GetValue("Password", string.Empty);
            // Flags are DWords where only 1 counts as true. Enabled alone defaults to 1, so a
            // missing Enabled value means enabled.
            Drop = ((int)action.GetValue("Drop", 0) == 1);
            CalculateResponse = ((int)action.GetValue("CalculateResponse", 0) == 1);
            Enabled = ((int)action.GetValue("Enabled", 1) == 1);
            FixDTMFDuration = ((int)action.GetValue("FixDTMFDuration", 0) == 1);
            FixDTMFDurationValue = (int)action.GetValue("FixDTMFDurationValue", 100);
            FixContentLength = ((int)action.GetValue("FixContentLength", 0) == 1);

            // The write-back needs a writable key. With unchanged values it stores the same data
            // again; for example, a two-line string splits back into those two lines.
            action.SetValue("SelectorExpression", SelectorExpression.Split(new string[] { Environment.NewLine }, StringSplitOptions.None), RegistryValueKind.MultiString);
            action.SetValue("SearchExpression", SearchExpression.Split(new string[] { Environment.NewLine }, StringSplitOptions.None), RegistryValueKind.MultiString);    
            action.SetValue("Replace", Replace, RegistryValueKind.String);
            action.SetValue("Add", Add.Split(new string[] { Environment.NewLine }, StringSplitOptions.None), RegistryValueKind.MultiString);

            action.SetValue("Drop", Drop ? 1 : 0, RegistryValueKind.DWord);
            action.SetValue("CalculateResponse", CalculateResponse ? 1 : 0, RegistryValueKind.DWord);                    
            action.SetValue("Enabled", Enabled ? 1 : 0, RegistryValueKind.DWord);
            action.SetValue("FixDTMFDuration", FixDTMFDuration ? 1 : 0, RegistryValueKind.DWord);
            action.SetValue("FixDTMFDurationValue", FixDTMFDurationValue, RegistryValueKind.DWord);
            action.SetValue("FixContentLength", FixContentLength ? 1 : 0, RegistryValueKind.DWord);
            action.SetValue("Password", Password, RegistryValueKind.String);
        }
    }

    public class Actions : List<Action>
    {
        public Actions(RegistryKey actions, bool tracing = true)
        {       
            // Subkeys are processed in the order the registry returns them. An exception from any
            // one Action leaves the constructor, so no list is produced.
            string[] actionNames = actions.GetSubKeyNames();

            foreach (string name in actionNames)
            {
                if (tracing) Trace.Tracing.Default.LogString(Gurock.SmartInspect.Level.Verbose, "PacketTranslator::Actions:Action found", name);
              
                // The subkey is opened writable because Action writes its values back, and closed
                // once it is read.
                Action action;
                using (RegistryKey key = actions.OpenSubKey(name, true))
                    action = new Action(key);

                if (tracing) Trace.Tracing.Default.LogObject(Gurock.SmartInspect.Level.Message, "PacketTranslator::Actions:Action", action);

                Add(action);
            }        
        }
    }
}
