import QtQuick 2.0

Item {
#ifdef AURORA
    property string platform: "Aurora"
#else
    property string platform: "other"
#endif
}
