using System.Threading.Channels;

namespace ValraVan.Inbox.Contracts;
