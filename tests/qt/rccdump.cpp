// Reads Qt resources back with Qt's own QResource: the resource binary named on the command line,
// or, with no argument, the resources linked into this program. Prints each file's path and its
// bytes in base64.
#include <QCoreApplication>
#include <QDirIterator>
#include <QFile>
#include <QResource>
#include <cstdio>

int main(int argc, char **argv)
{
    QCoreApplication app(argc, argv);
    if (argc > 1 && !QResource::registerResource(QString::fromLocal8Bit(argv[1])))
        return 1;
    QDirIterator it(":/", QDir::Files, QDirIterator::Subdirectories);
    while (it.hasNext()) {
        QFile file(it.next());
        file.open(QIODevice::ReadOnly);
        std::printf("%s\t%s\n", qPrintable(file.fileName()), file.readAll().toBase64().constData());
    }
    return 0;
}
