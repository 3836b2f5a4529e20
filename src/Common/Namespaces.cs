// Namespaces named by using directives of the existing code; they hold no types.
namespace recapweb.Api { }
namespace recapweb.Repository { }
namespace recapweb.DaldevoElaborations { }
namespace recapweb.Models.Config { }
namespace recapweb.Models.RequestsModel { }
namespace recapweb.Models.DaldevoElaboration { }
namespace recapweb.Models.Thumbnail { }
