using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Core;
using Grasshopper.Kernel;
using Text;
using static Dramevik.Cloud.DataTypes.LicenseData;

namespace Components
{
    /// <summary>
    /// Base component that checks the user's license before solving
    /// </summary>
    public abstract class LicensedComponent : GH_Component
    {
        /// <summary>
        /// Ordinal of this instance among the components created with the same name
        /// </summary>
        private readonly int _nameOrdinal;

        private Guid _componentId;

        private string _iconResourceKey;

        private ComponentState _state;

        private string _faultMessage;

        /// <summary>
        /// Number of solutions started by this component
        /// </summary>
        private int _solveCount;

        private RegistrationMode _registrationMode = RegistrationMode.Named;

        private readonly Stopwatch _solveTimer = new Stopwatch();

        protected GH_Exposure defaultExposure = GH_Exposure.primary;

        /// <summary>
        /// A small class for counting the component instances per name
        /// </summary>
        private static class InstanceCounter
        {
            /// <summary>
            /// This dictionary holds the last ordinal handed out for each component name
            /// </summary>
            private static Dictionary<string, int> _nameAndOrdinal = new();

            /// <summary>
            /// Increments the ordinal for the component name
            /// </summary>
            /// <returns>The new ordinal</returns>
            public static int NextOrdinal(string componentName)
            {
                if (!_nameAndOrdinal.ContainsKey(componentName))
                {
                    _nameAndOrdinal[componentName] = 0;
                    return 0;
                }

                _nameAndOrdinal[componentName]++;
                return _nameAndOrdinal[componentName];
            }
        }

        private List<LicenseType> LicenseCapabilities { get; set; }

        public enum ComponentState
        {
            None,
            Faulted
        }

        internal enum RegistrationMode
        {
            Unnamed,
            Named
        }

        protected abstract void DefineInputs(GH_InputParamManager pManager);

        protected abstract void DefineOutputs(GH_OutputParamManager pManager);

        protected abstract void SolveCore(IGH_DataAccess DA);

        internal LicensedComponent(
            string name,
            string nickName,
            string description,
            string subCategory,
            Guid componentId,
            string iconResourceKey,
            List<LicenseType> licenseCapabilities = null,
            RegistrationMode registrationMode = RegistrationMode.Named
        ) : base(
            registrationMode == RegistrationMode.Named ? name : StringTable.GetString034(),
            registrationMode == RegistrationMode.Named ? nickName : StringTable.GetString034(),
            registrationMode == RegistrationMode.Named ? description : StringTable.GetString034(),
            DefaultCategory.CategoryName,
            subCategory
        )
        {
            _nameOrdinal = InstanceCounter.NextOrdinal(name);
            SetRegistrationMode(registrationMode);

            _componentId = componentId;
            _iconResourceKey = iconResourceKey;

            if (licenseCapabilities == null)
            {
                licenseCapabilities = new List<LicenseType> { LicenseType.Commercial, LicenseType.NonCommercial };
            }

            SetLicenseCapabilities(licenseCapabilities);

            Validate();

            CheckAndSetHelpMessage();

            if (GetNameOrdinal() > 0)
            {
                global::A.j.A(
                    StringTable.GetString035(), StringTable.GetString036(), new object[] { Name, ComponentGuid, GetNameOrdinal(), base.InstanceGuid }
                    );
            }
        }

        ~LicensedComponent()
        {
            if (GetNameOrdinal() > 0)
            {
                global::A.j.A(
                    StringTable.GetString037(), StringTable.GetString038(), new object[] { GetNameOrdinal(), base.InstanceGuid }
                    );
            }
        }

        /// <summary>
        /// Checks whether the user has the correct licensing for this component
        /// </summary>
        private bool Validate()
        {
            if (!GetAllowedLicenses().Any(type => type == global::A.AppContext.A().f().E()))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString039());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Return the ordinal of this instance among the components with the same name
        /// </summary>
        /// <returns>The ordinal</returns>
        public int GetNameOrdinal() => _nameOrdinal;

        /// <summary>
        /// Return the set of licenses capable of running this component
        /// </summary>
        /// <returns>User license types</returns>
        internal List<LicenseType> GetAllowedLicenses() => LicenseCapabilities;

        /// <summary>
        /// Sets the set of users that can run this component
        /// </summary>
        /// <param name="types">User license types</param>
        private void SetLicenseCapabilities(List<LicenseType> types) => LicenseCapabilities = types;

        /// <summary>
        /// Return whether this component has been marked as faulted
        /// </summary>
        public bool IsFaulted() => _state == ComponentState.Faulted;

        /// <summary>
        /// Marks this component as faulted
        /// </summary>
        /// <param name="message">The message shown with the fault</param>
        protected void MarkFaulted(string message)
        {
            _state = ComponentState.Faulted;
            _faultMessage = message;
        }

        /// <summary>
        /// Adds the fault message if the component is faulted
        /// </summary>
        private void CheckAndSetHelpMessage()
        {
            if (IsFaulted())
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, StringTable.GetString040() + _faultMessage);
        }

        internal RegistrationMode GetRegistrationMode() => _registrationMode;

        private void SetRegistrationMode(RegistrationMode mode) => _registrationMode = mode;

        /// <summary>
        /// Return the Exposure value of this component.
        /// </summary>
        public sealed override GH_Exposure Exposure
        {
            get
            {
                if (GetRegistrationMode() != RegistrationMode.Named)
                {
                    return GH_Exposure.hidden;
                }

                return defaultExposure;
            }
        }

        /// <summary>This region overrides the typical component layout.</summary>
        protected sealed override void RegisterInputParams(GH_InputParamManager pManager)
        {
            DefineInputs(pManager);
        }

        /// <summary>This region overrides the typical component layout.</summary>
        protected sealed override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            DefineOutputs(pManager);
        }

        /// <summary>
        /// Checks whether the appropriate component conditions are met to
        /// be able to run this component.
        /// </summary>
        private bool AreComponentConditionsMetToRun()
        {
            if (!Validate()) return false;

            if (global::A.AppContext.A().F().b())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Return the timer that tracks the run time of this component.
        /// </summary>
        private Stopwatch GetTimer()
        {
            return _solveTimer;
        }

        protected virtual void PreSolve() { }

        /// <summary>
        /// This method overrides the GH_Component method.
        /// Called when this component is just about to solve an instance.
        /// </summary>
        protected sealed override void BeforeSolveInstance()
        {
            if (!Validate()) return;

            CheckAndSetHelpMessage();

            if (global::A.AppContext.A().F().b())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, StringTable.GetString041());
                return;
            }

            if (global::A.AppContext.A().F().C())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, StringTable.GetString042());
            }

            PreSolve();

            var timer = GetTimer();
            timer.Restart();

            _solveCount++;
            global::A.j.A(
                StringTable.GetString043(), StringTable.GetString044(), new object[] { GetNameOrdinal(), base.InstanceGuid, _solveCount }
                );
        }

        protected virtual void AfterSolveInstanceWrapper() { }

        /// <summary>
        /// This method overrides the GH_Component method.
        /// Called when this component is has just finished solving an instance.
        /// </summary>
        protected sealed override void AfterSolveInstance()
        {
            if (!AreComponentConditionsMetToRun()) return;

            global::A.j.A(
                StringTable.GetString045(), StringTable.GetString046(), new object[] { base.InstanceGuid, _solveCount, base.RunCount, ProcessorTime.TotalMilliseconds, GetTimer().ElapsedMilliseconds }
                );

            GetTimer().Stop();

            AfterSolveInstanceWrapper();
        }

        /// <summary>
        /// This method overrides the GH_Component method.
        /// Called each time when the component is about to solve an instance.
        /// </summary>
        /// <param name="DA">The DataAccess object containing input and output logic.</param>
        protected sealed override void SolveInstance(IGH_DataAccess DA)
        {
            if (!AreComponentConditionsMetToRun()) return;

            try
            {
                SolveCore(DA);
            }
            catch (Exception ex) when (ex is not BridgeException)
            {
                global::A.j.A(
                    ex, StringTable.GetString047(), StringTable.GetString048(), new object[] { base.InstanceGuid, _solveCount }
                    );
                GetTimer().Stop();
                throw;
            }
        }

        /// <summary>
        /// This method overrides the <c>IGH_ComponentIcon</c>
        /// and maps the icon using the provided resource key.
        /// </summary>
        protected sealed override Bitmap Icon
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_iconResourceKey)) return null;

                Bitmap icon = null;
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream(_iconResourceKey))
                {
                    if (stream != null)
                    {
                        using (var source = new Bitmap(stream))
                            icon = new Bitmap(source);
                    }
                }

                return icon;
            }
        }

        /// <summary>
        /// Called before the component adds its own context menu item to the tool strip.
        /// </summary>
        /// <param name="menu">Tool strip to add menu items to.</param>
        protected virtual void AddCustomMenuItems(System.Windows.Forms.ToolStripDropDown menu) { }

        /// <summary>
        /// Create a custom context menu item for the component.
        /// </summary>
        public sealed override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            AddCustomMenuItems(menu);
            Menu_AppendItem(menu, StringTable.GetString049(), OpenDramevikPortal_Click);
        }

        /// <summary>
        /// Open the panel when the menu item is clicked.
        /// </summary>
        private void OpenDramevikPortal_Click(object sender, EventArgs e)
        {
            global::A.M.A(global::A.AppContext.A().c().b() as Eto.Forms.Window);
        }

        /// <summary>
        /// Returns the Guid given to this component at construction.
        /// </summary>
        public sealed override Guid ComponentGuid => _componentId;
    }
}
