/*
 * Keeps a list of project file names as JSON in the temp folder. Load reads that file or falls
 * back to an empty state. Each raised property change rewrites the file, and Clear empties the
 * list and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Newtonsoft.Json;
using CommonLib;
using CommonLib.HelperCode;

namespace WelveRix.Models
{
    public class AutosaveState : NotifyPropertyChanged
    {
        private static string _savePath => Path.Combine(LorvaLioSettings.TempPath, "state.json");

        private IEnumerable<string> _projectFilenames;

        private AutosaveState()
        {
            // The flag stays set from construction until Load has its final object and clears it.
            IsPropertyChangesSuppressed = true;
            PropertyChanged += (e, s) =>
            {
                // The whole object is written as indented JSON over the file, and authenticated
                // users are then granted access to it.
                File.WriteAllText(_savePath, JsonConvert.SerializeObject(this, Formatting.Indented));
                FileHelpers.Permissions.GrantAccess(_savePath, WellKnownSidType.AuthenticatedUserSid);
            };
        }

        public static AutosaveState Load()
        {
            var state = new AutosaveState();
            string raw = string.Empty;
            if (File.Exists(_savePath))
            {
                try
                {
                    raw = File.ReadAllText(_savePath);
                    state = JsonConvert.DeserializeObject<AutosaveState>(raw);
                }
                catch (Exception exception)
                {
                    Telemetry.TrackException(exception, false);
                }
            }

            // This is reached when the file deserializes to null. A read or parse exception
            // instead leaves the fresh state created above in place.
            if (state == null)
            {
                state = new AutosaveState();
                Telemetry.Error("Invalid state.json file", ("contents", raw));
            }

            state.IsPropertyChangesSuppressed = false;

            return state;
        }

        public void Clear()
        {
            try
            {
                // The flag is set before the list is nulled, and the finally block restores it
                // even if the delete throws.
                IsPropertyChangesSuppressed = true;
                ProjectFilenames = null;
                File.Delete(_savePath);
            }
            finally
            {
                IsPropertyChangesSuppressed = false;
            }
        }

        public IEnumerable<string> ProjectFilenames 
        { 
            // The getter never returns null, so callers can enumerate an unset list directly.
            get => _projectFilenames ?? Enumerable.Empty<string>(); 
            set => setValue(ref _projectFilenames, value); 
        }
    }
}
