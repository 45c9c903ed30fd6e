namespace IxraLin.Services.Agency;

public partial class AgencyService
{
}
