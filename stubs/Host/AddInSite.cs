// Part of the stand-in for the CAD host (which can't be had here). Stands in for the site object the host hands to
// an add-in's Activate: it gives the add-in the application.
using Inventor;

namespace StandInHost;

public sealed class HostAddInSite : ApplicationAddInSite
{
    public HostAddInSite(HostApplication application)
    {
        Application = application;
    }

    public ObjectTypeEnum Type => HostErrors.Named<ObjectTypeEnum>("kApplicationAddInSiteObject");

    public Inventor.Application Application { get; }
}
