/*
 * Creates one shared PluginsProvider on the first read of Instance and returns that same object on
 * later reads.
 */
namespace StreamTv2.PluginsProvider
{
    public class GlobalPluginsProvider
    {
        private static PluginsProvider _provider;

        public static PluginsProvider Instance
        {
            get
            {
                if (_provider == null)
                    _provider = new PluginsProvider();
                return _provider;
            }
        }
    }
}
