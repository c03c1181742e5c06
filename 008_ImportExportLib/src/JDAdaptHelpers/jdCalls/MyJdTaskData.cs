/*
 * Holds the state a view binds to while working with the online account: the signed-in user,
 * organization lists and selections, fields, field operations, images, token and secret. Every
 * property raises a change notice through the base class. Setting User also recomputes
 * SelectedOrganization and refreshes Organizations, since both derive from it. The constructor
 * registers Fields and PartnerOrgs for collection synchronization, so they can be filled from a
 * background thread while bound.
 */
using CommonLib.HelperCode;
using ImportExportLib.JDAdaptHelpers.APIModels.DB;
using JohnDeereInterface;
using System.Collections.ObjectModel;
using JohnDeereInterface.Jd.JdStructures;
using System.Linq;

namespace ImportExportLib.JDAdaptHelpers.jdCalls
{
    [PropertyChanged.DoNotNotify]
    public class MyJdTaskData : NotifyPropertyChanged
    {
        public JdOrganizationItem OrgForFields { get; set; }

        #region properties

        public User User
        {
            get { return _user; }
            set
            {
                setValue(ref _user, value, nameof(User));

                // With no organization list, SelectedOrganization is cleared. Otherwise it becomes
                // the first organization whose Id equals OrgId, or null when none matches, so a
                // selection from a previous user never survives.
                if (_user?.JDData?.Organizations?.Organizations == null)
                    SelectedOrganization = null;
                else
                    SelectedOrganization = _user?.JDData?.Organizations?.Organizations.Where(v => v.Id == _user?.OrgId)?.FirstOrDefault();

                // Organizations has no backing field, so without this notice bound lists would
                // keep showing the previous user's organizations.
                onPropertyChanged("Organizations");
            }
        }
        private User _user;

        /// <summary>
        /// Passed to EnableCollectionSynchronization for Fields; code that changes Fields off the
        /// UI thread should lock on it.
        /// </summary>
        private readonly object _fieldsLock = new object();
        public FieldInfo SelectedField
        {
            get { return _selectedField; }
            set { setValue(ref _selectedField, value, nameof(SelectedField)); }
        }
        private FieldInfo _selectedField;

        public ObservableCollection<FieldInfo> Fields
        {
            get { return _fields; }
            set { setValue(ref _fields, value, nameof(Fields)); }
        }
        private ObservableCollection<FieldInfo> _fields = new ObservableCollection<FieldInfo>();

        private readonly object _fieldOperationsLock = new object();
        public ObservableCollection<JdFieldOperation> FieldOperations
        {
            get { return _fieldOperations; }
            set { setValue(ref _fieldOperations, value, nameof(FieldOperations)); }
        }
        private ObservableCollection<JdFieldOperation> _fieldOperations = new ObservableCollection<JdFieldOperation>();

        public ObservableCollection<LayerImageItem> LayerImageItems
        {
            get { return _layerImageItems; }
            set { setValue(ref _layerImageItems, value, nameof(LayerImageItems)); }
        }
        private ObservableCollection<LayerImageItem> _layerImageItems = new ObservableCollection<LayerImageItem>();

        public ObservableCollection<JdLink> OverlayImageLinks
        {
            get { return _overlayImageLinks; }
            set { setValue(ref _overlayImageLinks, value, nameof(OverlayImageLinks)); }
        }
        private ObservableCollection<JdLink> _overlayImageLinks = new ObservableCollection<JdLink>();

        public JdOrganizationItem SelectedOrganization
        {
            get { return _selectedOrganization; }
            set { setValue(ref _selectedOrganization, value, nameof(SelectedOrganization)); }
        }
        public JdOrganizationItem _selectedOrganization;

        public ObservableCollection<JdOrganizationItem> Organizations
        {
            get 
            {
                if (User?.JDData?.Organizations?.Organizations == null)
                    return null;

                // Each read builds a new collection copied from the user's list, so adding or
                // removing items in it does not change User.
                return new ObservableCollection<JdOrganizationItem>(User?.JDData?.Organizations?.Organizations);
            }
        }

        public JdOrganizationItem SelectedPartnerOrg
        {
            get { return _selectedPartnerOrg; }
            set { setValue(ref _selectedPartnerOrg, value, nameof(SelectedPartnerOrg)); }
        }
        public JdOrganizationItem _selectedPartnerOrg;

        /// <summary>
        /// Serves PartnerOrgs the way _fieldsLock serves Fields.
        /// </summary>
        private readonly object _partnerOrgsLock = new object();
        public ObservableCollection<JdOrganizationItem> PartnerOrgs
        {
            get { return _partnerOrg; }
            set { setValue(ref _partnerOrg, value, nameof(PartnerOrgs)); }
        }
        private ObservableCollection<JdOrganizationItem> _partnerOrg = new ObservableCollection<JdOrganizationItem>();


        public string Token
        {
            get { return _token; }
            set { setValue(ref _token, value, nameof(Token)); }
        }
        private string _token;

        public string Secret
        {
            get { return _secret; }
            set { setValue(ref _secret, value, nameof(Secret)); }
        }
        private string _secret;

        public bool ShowHelp
        {
            get { return _showHelp; }
            set { setValue(ref _showHelp, value, nameof(ShowHelp)); }
        }
        private bool _showHelp;



        #endregion

        public MyJdTaskData()
        {
            // The collections registered here are the instances made by the field initializers,
            // which C# runs before the constructor body.
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(Fields, _fieldsLock);
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(PartnerOrgs, _partnerOrgsLock);
        }
    }
}
