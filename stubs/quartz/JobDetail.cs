// Stand-in: Quartz.NET 1.x's JobDetail (a job with a name), handed on to Quartz 2.3.1's IJobDetail.
namespace Quartz
{
    public class JobDetail
    {
        private readonly IJobDetail detail;

        public JobDetail(IJobDetail detail)
        {
            this.detail = detail;
        }

        public string Name
        {
            get { return detail.Key.Name; }
        }

        public JobDataMap JobDataMap
        {
            get { return detail.JobDataMap; }
        }
    }
}
