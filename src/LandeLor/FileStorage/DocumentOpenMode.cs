/*
 * Lists two places where a document can be opened: inside the application or in an external one.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace LandeLor.FileStorage;

public enum DocumentOpenMode
{
    InApplication,
    ExternalApplication
}
