namespace OBNELIX.Clients.CalDav.Activation
{
}

namespace OBNELIX.Clients.CalDav.Activation.ConnectionFactories
{
}
