using QRCoder;

namespace Brarafen.UI;

/// <summary>QR codes through the QRCoder package: the module grid, true for dark, quiet zone included.</summary>
public static class QrCode
{
    public static bool[,] Encode(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        int size = data.ModuleMatrix.Count;
        var modules = new bool[size, size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                modules[x, y] = data.ModuleMatrix[y][x];
        return modules;
    }
}
