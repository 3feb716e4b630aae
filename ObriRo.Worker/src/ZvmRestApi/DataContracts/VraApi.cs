/*
 * One entry of the vras list. Link starts as an empty ResourceLink but may be set to null by
 * deserialization.
 */
namespace ObriRo.Worker.ZvmRestApi.DataContracts
{
    public class VraApi
    {
        public ResourceLink Link { get; set; } = new ResourceLink();
        public string? VraName { get; set; }
        public VraStatusApi? Status { get; set; }
        public string? VraVersion { get; set; }
    }
}
