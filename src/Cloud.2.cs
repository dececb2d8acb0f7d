namespace Ivy {
}
