/*
 * Records holding a schema validation outcome: a validity flag and positioned error messages.
 */
using System.Xml.Schema;

namespace VerifactuDll.Infrastructure.Services;

public sealed record VerifactuSchemaError(int LineNumber, int LinePosition, string Message);

public sealed record VerifactuSchemaValidationResult(bool IsValid, IReadOnlyList<VerifactuSchemaError> Errors);
