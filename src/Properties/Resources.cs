/*
 * Exposes the application's embedded resources through a ResourceManager created on first read and
 * reused afterwards, plus a settable culture that stays null until assigned. The manager is bound
 * to the "Robosync.Properties.Resources" resource name inside this assembly.
 */
namespace Robosync.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    internal class Resources
    {
        /// <summary>
        /// Cached manager, null until the ResourceManager getter runs once.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // The first read creates the manager and later reads return the same instance.
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("Robosync.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            // Assigning null returns Culture to its unset default.
            set
            {
                resourceCulture = value;
            }
        }
    }
}
