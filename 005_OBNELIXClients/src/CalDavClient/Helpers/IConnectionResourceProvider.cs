namespace OBNELIX.Clients.CalDav.Interface
{ 
    public interface IConnectionResourceProvider
    {
        string UserName { get; }
        string Password { get; }
        string UserAgent { get; }
        IBaseUrlProvider BaseUrlProvider { get; }
    }
}
