// Sample modpack bootstrap: loads the modpack's data folders at client start.
function loadModpack()
{
    exec("data/items/recipes.txt");
    exec("data/world/regions.txt");
}
