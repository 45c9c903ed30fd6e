namespace IxraLin.Services.JobWork;

public partial class JobWorkService
{
}
