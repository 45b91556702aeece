namespace pl.elmetix.MyDeskViewerO {
}
