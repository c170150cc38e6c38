/*
 * Runs an ONNX model on DirectML as a worker process driven over standard input and output, and
 * passes tensor data through a named shared memory mapping. At startup it opens the mapping and
 * the model, then replies with a status byte and a length-prefixed message. Each command byte 1
 * reads the input from offset 0 of the mapping, runs the model, writes the first output's floats
 * at OutputOffset, and replies with status 1, the rank, each dimension and the elapsed
 * milliseconds. Command 0 exits with code 0. A failed request replies with status 2 and the loop
 * continues, while other failures reply with status 0 and exit with code 1.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

internal static class Program
{
    /// <summary>
    /// The largest input, 3*1280*1280 floats (19,660,800 bytes), ends before this 32 MiB offset, so
    /// input and output never overlap.
    /// </summary>
    private const long OutputOffset = 32L * 1024 * 1024;
    /// <summary>
    /// This allows at most 8,388,608 floats of output.
    /// </summary>
    private const long OutputCapacity = 32L * 1024 * 1024;

    private static int Main(string[] args)
    {
        using var standardOut = new BinaryWriter(Console.OpenStandardOutput(), System.Text.Encoding.UTF8, leaveOpen: false);
        using var standardIn = new BinaryReader(Console.OpenStandardInput(), System.Text.Encoding.UTF8, leaveOpen: false);
        // Arguments are the mapping name, the model path and the square input size.
        if (args.Length != 3)
        {
            standardOut.Write((byte)0);
            standardOut.Write("Missing DirectML worker arguments.");
            standardOut.Flush();
            return 1;
        }

        try
        {
            var modelPath = args[1];
            // Example: "100" becomes 160 and "2000" becomes 1280.
            var inputSize = Math.Clamp(int.Parse(args[2], CultureInfo.InvariantCulture), 160, 1280);
            using var mapping = MemoryMappedFile.OpenExisting(args[0], MemoryMappedFileRights.ReadWrite);
            // A size of 0 maps the whole mapping.
            using var accessor = mapping.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
            // The DirectML execution provider does not support memory patterns or parallel
            // execution.
            using var options = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, EnableMemoryPattern = false, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL };
            options.AppendExecutionProvider_DML();
            using var session = new InferenceSession(modelPath, options);
            var inputName = session.InputMetadata.Keys.FirstOrDefault() ?? throw new InvalidDataException("Model has no input.");
            var inputValues = new float[checked(3 * inputSize * inputSize)];
            // The tensor wraps inputValues, so each ReadArray into that array updates the model
            // input in place.
            var inputTensor = new DenseTensor<float>(inputValues.AsMemory(), [1, 3, inputSize, inputSize]);
            var namedInputs = new[] { NamedOnnxValue.CreateFromTensor(inputName, inputTensor) };
            standardOut.Write((byte)1);
            standardOut.Write(string.Empty);
            standardOut.Flush();

            while (true)
            {
                // At end of stream ReadByte throws, so the outer catch reports status 0.
                var command = standardIn.ReadByte();
                if (command == 0)
                {
                    return 0;
                }
                // An unknown command is outside the inner try, so it ends the worker instead of
                // replying with status 2.
                if (command != 1)
                {
                    throw new InvalidDataException("Unknown inference command.");
                }

                try
                {
                    accessor.ReadArray(0, inputValues, 0, inputValues.Length);
                    var started = Stopwatch.GetTimestamp();
                    using var results = session.Run(namedInputs);
                    var inferenceMilliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                    var output = results.FirstOrDefault() ?? throw new InvalidDataException("Model returned no output.");
                    var tensor = output.AsTensor<float>();
                    var dimensions = tensor.Dimensions.ToArray();
                    long elementCount = 1;
                    foreach (var dimension in dimensions)
                    {
                        elementCount = checked(elementCount * dimension);
                    }
                    // Checking the product first stops an oversized output before it is copied.
                    if (elementCount <= 0 || elementCount > OutputCapacity / sizeof(float))
                    {
                        throw new InvalidDataException("Model output exceeds DirectML shared buffer.");
                    }
                    var values = tensor is DenseTensor<float> dense ? dense.Buffer.ToArray() : tensor.ToArray();
                    if (values.Length != elementCount)
                    {
                        throw new InvalidDataException("Output dimensions mismatch.");
                    }
                    accessor.WriteArray(OutputOffset, values, 0, values.Length);
                    standardOut.Write((byte)1);
                    // The rank and each dimension are written as 4-byte ints, followed by the time
                    // as an 8-byte double.
                    standardOut.Write(dimensions.Length);
                    foreach (var dimension in dimensions)
                    {
                        standardOut.Write(dimension);
                    }
                    standardOut.Write(inferenceMilliseconds);
                    standardOut.Flush();
                }
                catch (Exception exception)
                {
                    standardOut.Write((byte)2);
                    standardOut.Write(exception.Message);
                    standardOut.Flush();
                }
            }
        }
        catch (Exception exception)
        {
            // This catch can only report through the writer, and it sends the same status 0 used
            // for startup failures.
            standardOut.Write((byte)0);
            standardOut.Write(exception.Message);
            standardOut.Flush();
            return 1;
        }
    }
}
