using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerO {
}
