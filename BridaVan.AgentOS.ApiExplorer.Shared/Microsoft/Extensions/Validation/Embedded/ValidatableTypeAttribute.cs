using System;

namespace Microsoft.Extensions.Validation.Embedded
{
    // Copied as this is private/internal in Microsoft.Extensions.Validation, but still required in Microsoft.AspNetCore.OpenApi.
    // See: https://github.com/dotnet/aspnetcore/issues/64859
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class ValidatableTypeAttribute : Attribute
    {
    }
}
