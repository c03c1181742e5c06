// Stand-in for the NGettext.Wpf library (not served): the static Translation front end and its
// localizer, handing each lookup on to a catalog of the served NGettext package.
using System;
using System.Globalization;
using System.IO;

namespace NGettext.Wpf
{
    public class CultureTracker
    {
        private CultureInfo _currentCulture = CultureInfo.CurrentUICulture;

        public event EventHandler CultureChanged;

        public CultureInfo CurrentCulture
        {
            get { return _currentCulture; }
            set
            {
                _currentCulture = value;
                CultureChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class Localizer
    {
        private readonly string _domainName;
        private readonly string _localeFolder;

        public Localizer(CultureTracker cultureTracker, string domainName, string localeFolder = null)
        {
            _domainName = domainName;
            _localeFolder = localeFolder ?? Path.Combine(AppContext.BaseDirectory, "Locale");
            CultureTracker = cultureTracker;
            CultureTracker.CultureChanged += (s, e) => Catalog = new Catalog(_domainName, _localeFolder, CultureTracker.CurrentCulture);
            Catalog = new Catalog(_domainName, _localeFolder, CultureTracker.CurrentCulture);
        }

        public CultureTracker CultureTracker { get; }

        public ICatalog Catalog { get; private set; }
    }

    public static class Translation
    {
        public static Localizer Localizer { get; set; }

        public static string _(string msgId)
        {
            return Localizer == null ? msgId : Localizer.Catalog.GetString(msgId);
        }

        public static string _(string msgId, params object[] args)
        {
            return Localizer == null ? string.Format(msgId, args) : Localizer.Catalog.GetString(msgId, args);
        }

        public static string __(this string msgId, params object[] args)
        {
            return args.Length == 0 ? _(msgId) : _(msgId, args);
        }

        public static string Noop(string msgId)
        {
            return msgId;
        }

        public static string GetPluralString(string msgId, string msgIdPlural, long n, params object[] args)
        {
            return Localizer == null
                ? string.Format(n == 1 ? msgId : msgIdPlural, args)
                : Localizer.Catalog.GetPluralString(msgId, msgIdPlural, n, args);
        }
    }
}
