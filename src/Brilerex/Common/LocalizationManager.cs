using System.Resources;

namespace Brilerex.Common {
    /// <summary>
    /// Reads the texts of the library's string resource (Strings.resx beside this file).
    /// </summary>
    public class LocalizationManager {
        static readonly LocalizationManager _instance = new LocalizationManager();

        readonly ResourceManager _resourceManager =
            new ResourceManager("CustomControls.Brilerex.Common.Strings", typeof(LocalizationManager).Assembly);

        LocalizationManager() {
        }

        public static LocalizationManager Instance() {
            return _instance;
        }

        public string GetString(string key) {
            return _resourceManager.GetString(key);
        }
    }
}
