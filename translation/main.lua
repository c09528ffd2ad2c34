-- Entry of the Arabic translation. The installer keeps the game's own scripts as original_<name>:
-- the old names load them again, the bundled Arial becomes the font, and the game's main runs.
for _, name in ipairs({"subscene", "floatingtext", "typewriter"}) do
  package.preload[name] = function() return require("original_" .. name) end
end
love.graphics.setFont(love.graphics.newFont("arabic-font.ttf", 16))
require("original_main")
