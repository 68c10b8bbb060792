using System.Threading.Channels;
using ValraVan.Persistence;

namespace ValraVan.Inbox.Contracts;
