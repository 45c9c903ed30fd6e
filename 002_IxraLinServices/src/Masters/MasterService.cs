namespace IxraLin.Services.Masters;

// Filled by the masters issue.
public class MasterService;
