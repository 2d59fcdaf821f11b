# Included by a .pro file with CONFIG += ralnomex-aurora: the headers and libraries that the
# platform provides for its applications, uploaded beside this file.
INCLUDEPATH += $$PWD/include
LIBS += -L$$PWD/lib
