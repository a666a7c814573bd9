/*
 * Lets the user edit one directory rule: its path (optionally starting with a macro from a fixed
 * list), its file filter and whether it is recursive. The constructor splits the stored path into
 * a macro selection and a relative path, and InnerCalcPath joins them back together for both the
 * live preview label and the saved value. OkClicked writes the fields back into the caller's
 * RulesDirectory object and closes the dialog only when the rule is non-empty and passes policy
 * validation. The OK button comes from the window template, so it exists only once OnApplyTemplate
 * has run.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Management.ClientCommon;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    public partial class EditRulesDirectoryWindow : Window, IComponentConnector
    {
        /// <summary>
        /// Chooses between the include and exclude validators in ValidateRules; it is fixed in the
        /// constructor from the window name.
        /// </summary>
        private RuleDirectoryType ruleType;
        private readonly RulesDirectory rulesDirectory;
        /// <summary>
        /// Message shown when OK fails; RuleNotEmpty or ValidateRules fill it, and it is an empty
        /// string when the rule is valid.
        /// </summary>
        private string validationError;
        private Button OkButton;

        public EditRulesDirectoryWindow(RulesDirectory rulesDirectory, string name)
        {
            // A name containing "UnpEP" selects the exclude rules; a null or empty name, or any
            // other name, selects the include rules.
            ruleType = (string.IsNullOrEmpty(name) || !name.Contains("UnpEP")) ? RuleDirectoryType.UnprotectedInclude : RuleDirectoryType.UnprotectedExclude;
            InitializeComponent();
            this.rulesDirectory = rulesDirectory;
            filterText.Text = rulesDirectory.filter;
            recursiveButton.IsChecked = rulesDirectory.recursive;
            var path = rulesDirectory.path;
            PathText.Text = path;
            var variables = InitVariables();
            if (path == null)
            {
                return;
            }
            // Starts at 1 because index 0 is "NO MACRO", whose key would match nothing useful.
            // Items and the returned keys come from the same dictionary enumeration, so index i
            // refers to the same macro in both. The closing '%' keeps "%anyusertemp%" from
            // matching "%anyusertempinternetfiles%".
            for (var i = 1; i < variables.Length; i++)
            {
                if (path.StartsWith(variables[i]))
                {
                    Variables.SelectedIndex = i;
                    PathText.Text = path.Substring(variables[i].Length);
                    break;
                }
            }
            // Example: "%windows%\system32" selects %windows% and leaves "\system32", which
            // becomes "system32" here. A UNC path such as "\\server" keeps both backslashes.
            var text = PathText.Text;
            if (!string.IsNullOrEmpty(text) && text.Length > 1 && text[0] == '\\' && text[1] != '\\')
            {
                PathText.Text = text.Substring(1);
            }
        }

        /// <summary>
        /// Fills the macro list box, adding a wrapped tooltip for every entry except "NO MACRO". It
        /// returns the keys in list order so that the constructor can match path prefixes by index.
        /// </summary>
        private string[] InitVariables()
        {
            var dictionary = new Dictionary<string, string>
            {
                { "NO MACRO", string.Empty },
                
                { "%anyshellpaths%", "A combiniation of desktop, favorites, videos, pictures, documents,music" },
                { "%anyuserlocalappdata%", "The local application data directory is calculated by appending the local application data suffix (e.g. AppData\\Local) to the user profile directory" },
                { "%anyuserprofile%", "Expands to multiple rules, one per user profile, including local user profiles, domain users profiles" },
                { "%anyuserroamingappdata%", "The roaming application data directory is calculated by appending the roaming application data suffix (AppData\\Roaming in Win7 and Application Data in XP) to the user profile directory" },
                { "%anyusertempinternetfiles%", "The temporary internet files directory is calculated by appending the temporary internet files suffix (e.g. Local Settings\\Temporary Internet Files) to the user profile directory" },
                { "%anyusertemp%", "The temp directory is calculated by appending the temp suffix (e.g. Local Settings\\Temp) to the user profile directory" },
                { "%anyvolume%", "Expands to multiple rules, one per drive letter (e.g. c:, d:, e:)" },
                { "%builtinusersprofile%", "Expands to multiple rules, one per built-in user profile (not including local or domain users), e.g. 'NetworkService', 'LocalService'. In XP, this also includes 'All Users'" },
                { "%defaultuserprofile%", "The special 'Default User' directory" },
                { "%desktop%", "The desktop directory for any user on the machine" },
                { "%documents%", "The Documents directory/directories (in case of a Windows 7 or later Libraries) for any user on the machine" },
                { "%documentsandsettings%", "Expands to one rule the path that contains the user profiles (usually: c:\\documents and settings)" },
                { "%domainuserprofile%", "Expands to multiple rules, one per any domain user profile" },
                { "%favorites%", "The Internet Explorer Favorites directory for any user on the machine" },
                { "%localserviceprofile%", "The special “local service” directory" },
                { "%localuserprofile%", "Expands to multiple rules, one per any local user profile" },
                { "%music%", "The Music directory/directories (in case of a Windows 7 or later Libraries) for any user on the machine" },
                { "%pictures%", "The Pictures directory/directories (in case of a Windows 7 or later Libraries) for any user on the machine" },
                { "%programdata%", "The special 'All Users\\Application Data' directory" },
                { "%programfiles%", "The Program Files directory" },
                { "%systemtemp%", "The Windows system temp directory (usually: c:\\windows\\temp)" },
                { "%systemvolume%", "The system drive letter followed by a ':' (e.g. c:)" },
                { "%videos%", "The Videos directory, directories (in case of a Windows 7 or later Libraries) for any user on the machine" },
                { "%windows%", "The Windows directory (usually: c:\\windows)" },
            };
            foreach (var entry in dictionary)
            {
                var item = new ListBoxItem
                {
                    Content = entry.Key
                };
                if(!string.IsNullOrEmpty(entry.Value))
                {
                    item.ToolTip = new ToolTip
                    {
                        Content = new TextBlock
                        {
                            Text = entry.Value,
                            TextWrapping = TextWrapping.Wrap,
                            Width = 250,
                        },
                    };
                }
                Variables.Items.Add(item);
            }
            // Defaults to "NO MACRO"; the constructor overrides this when a stored path begins
            // with a macro.
            Variables.SelectedIndex = 0;
            if (Variables == null)
            {
                return new string[0];
            }
            var array = new string[dictionary.Count];
            dictionary.Keys.CopyTo(array, 0);
            return array;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Title = "Edit Rule";
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, "Edit Rule");
            MirageResourceDictionary.SetDescription(GetTemplateChild, "Edit the path to be included/excluded. The path can be defined using a macro.");

            // OkButton stays null until this point, which is why ValidateButtons checks it for
            // null.
            OkButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            OkButton.IsDefault = true; //default button

            OkButton.Click += OkClicked;
            ValidateButtons();
        }

        /// <summary>
        /// The edited values are written into the caller's object before validation, so that object
        /// holds them even when the dialog stays open. An empty filter is stored as "*".
        /// </summary>
        private void OkClicked(object sender, RoutedEventArgs e)
        {
            rulesDirectory.recursive = recursiveButton.IsChecked.Value;
            rulesDirectory.filter = string.IsNullOrEmpty(filterText.Text) ? "*" : filterText.Text;
            rulesDirectory.path = CalcPath();
            // RuleNotEmpty runs first and short-circuits, so an empty path never reaches the
            // policy validators.
            if (RuleNotEmpty() && PolicyRuleIsValid())
            {
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show(validationError, ManagementStrings.InvalidPolicyRule(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // Clears the message after it is shown, so a later failure does not show stale
                // text.
                validationError = string.Empty;
            }
        }

        private bool RuleNotEmpty()
        {
            var flag = !string.IsNullOrEmpty(rulesDirectory.path);
            if(!flag)
            {
                validationError = ManagementStrings.CannotAddEmptyRule();
            }
            return flag;
        }

        private bool PolicyRuleIsValid()
        {
            // Only an owner whose exact type is PolicyWindow triggers the include/exclude checks;
            // any other owner accepts the rule.
            return !(Owner.GetType() == typeof(PolicyWindow)) || ValidateRules();
        }

        private bool ValidateRules()
        {
            if(ruleType == RuleDirectoryType.UnprotectedInclude)
            {
                validationError = PolicyWizardHelper.ValidateIncludeRule(rulesDirectory);
            }
            if(ruleType == RuleDirectoryType.UnprotectedExclude)
            {
                validationError = PolicyWizardHelper.ValidateExcludeRule(rulesDirectory);
            }
            // The helpers signal success by returning an empty string.
            return validationError.Equals(string.Empty);
        }

        private void ValidateButtons()
        {
            if (OkButton != null)
            {
                OkButton.IsEnabled = ValidatePath() && ValidateFilter();
            }
        }

        private static bool ValidateFilter()
        {
            return true;
        }

        private static bool ValidatePath()
        {
            return true;
        }

        private void PathChanged(object sender, TextChangedEventArgs e)
        {
            ValidateButtons();
            ChangePathString();
        }

        private void FilterChanged(object sender, TextChangedEventArgs e)
        {
            ValidateButtons();
        }

        private void Variables_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ChangePathString();
        }

        private void ChangePathString()
        {
            // The preview shows the joined path without the trailing-backslash trim that CalcPath
            // applies on save.
            PathLable.Content = InnerCalcPath();
        }

        private string CalcPath()
        {
            var result = InnerCalcPath();
            // Drops a single trailing backslash, so "C:\temp\" is saved as "C:\temp".
            if (StringUtils.EndsWithIgnoreCase(result, "\\"))
            {
                result = result.Substring(0, result.Length - 1);
            }
            return result;
        }

        private string InnerCalcPath()
        {
            // Forward slashes become backslashes before joining, so "a/b" is treated as "a\b".
            var text = string.IsNullOrEmpty(PathText.Text) ? "" : PathText.Text.Replace('/', '\\');
            // No selection, or "NO MACRO", yields the typed path with one leading backslash
            // removed unless it starts with two backslashes; a lone "\" yields an empty path.
            if (Variables.SelectedItem == null || Variables.SelectedIndex == 0)
            {
                if (string.IsNullOrEmpty(text) || (text.Length == 1 && text[0] == '\\'))
                {
                    return "";
                }  
                if (text[0] != '\\' || text[1] == '\\')
                {
                    return text;
                }
                return text.Substring(1);
            }
            // With a macro selected, the path is joined with exactly one backslash: "%windows%"
            // and "system32" give "%windows%\system32", as does "\system32". An empty path gives
            // the macro alone.
            var text2 = ((ListBoxItem)Variables.SelectedItem).Content.ToString();
            if (string.IsNullOrEmpty(text))
            {
                return text2;
            }
            if (text[0] != '\\')
            {
                return text2 + "\\" + text;
            }
            return text2 + text;
        }
    }
}
