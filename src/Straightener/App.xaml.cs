using System.Windows;

namespace Straightener
{
    public partial class App : Application
    {
        /// <summary>
        /// Adds nothing beyond the base Application constructor, which runs implicitly first.
        /// </summary>
        public App()
        {
        }
    }
}
