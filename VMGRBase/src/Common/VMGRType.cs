/*
 * Four VMGRType kinds (maps, G-sensor, dashboard, configure), with implicit values 0 to 3.
 */
namespace VMGRBase.Common {
    public enum VMGRType {
        Maps,
        GSensor,
        Dashboard,
        Configure
    }
}
