// The namespace that CodeDesign.cs imports; nothing from it is used yet.
namespace CA_Cloud
{
}
