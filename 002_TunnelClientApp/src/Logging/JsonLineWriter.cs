using System.Text;
using System.Text.Json;

namespace Tunnel.ClientApp.Logging;

/// <summary>Writes each line written to it as one JSON object, <c>{"ts":…,"message":…}</c>, to the inner writer.</summary>
internal sealed class JsonLineWriter : TextWriter
{
    private readonly TextWriter _inner;
    private readonly StringBuilder _line = new();

    public JsonLineWriter(TextWriter inner)
    {
        _inner = inner;
    }

    public override Encoding Encoding => _inner.Encoding;

    public override void Write(char value)
    {
        lock (_line)
        {
            if (value == '\n')
            {
                var message = _line.ToString().TrimEnd('\r');
                _line.Clear();
                _inner.WriteLine(JsonSerializer.Serialize(new { ts = DateTimeOffset.UtcNow, message }));
                _inner.Flush();
            }
            else
            {
                _line.Append(value);
            }
        }
    }

    public override void Flush() => _inner.Flush();
}
